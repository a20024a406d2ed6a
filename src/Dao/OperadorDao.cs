/*
 * Stores and searches operators in the operador_comanda table of the SQLite database through a
 * private SQLiteConnector. OperadorManter inserts when IdOperador is 0 and updates otherwise,
 * inside a transaction, and reports the outcome as a pipe-separated string instead of throwing
 * database errors. OperadorGetLista builds a filtered SELECT and maps each row into a new
 * OperadorModel. Both methods clear the connector's parameters before adding their own, and both
 * close the connection before returning.
 */
using Dravavan.TerminalConsultaServer.Dao.SQLite;
using OperadorModel = Dravavan.TerminalConsultaServer.Model.OperadorModel;
using System;
using System.Collections.Generic;
using System.Data;

namespace Dravavan.TerminalConsultaServer.Dao
{
    public class OperadorDao
    {
        /// <summary>
        /// Holds the connection and the pending parameter list shared by both methods.
        /// </summary>
        private SQLiteConnector sqLiteConnector;

        public OperadorDao()
        {
            sqLiteConnector = new SQLiteConnector();
        }


        /// <summary>
        /// Returns "ins_ok|&lt;new id&gt;", "upd_ok|&lt;id&gt;" or "erro|&lt;message&gt;"; a failed
        /// open or write is rolled back and packed into the erro form, so callers parse the prefix
        /// rather than catch.
        /// </summary>
        public string OperadorManter(OperadorModel operador)
        {
            string resultado = string.Empty;
            try
            {
                sqLiteConnector.OpenSqlConnection();
                sqLiteConnector.BeginTran();

                // Id 0 marks a record not yet stored; any other value, negative included, takes
                // the UPDATE branch.
                if (operador.IdOperador == 0)
                {
                    // INSERT
                    string scriptSql = @"
                INSERT INTO operador_comanda (nome_operador, senha, ativo)
                VALUES (@nome_operador, @senha, @ativo);
                SELECT last_insert_rowid();";

                    sqLiteConnector.LimparParametros();
                    sqLiteConnector.ComandoAdicionarParametro("@nome_operador", operador.NomeOperador);
                    sqLiteConnector.ComandoAdicionarParametro("@senha", operador.Senha);
                    sqLiteConnector.ComandoAdicionarParametro("@ativo", operador.Ativo);

                    // The batch ends with last_insert_rowid(), so the scalar result is the
                    // generated key, e.g. the text "17" becomes 17.
                    int novoId = Convert.ToInt32(sqLiteConnector.ExecutarComando(scriptSql, CommandType.Text));
                    resultado = $"ins_ok|{novoId}";
                }
                else
                {
                    // UPDATE
                    string scriptSql = @"
                UPDATE operador_comanda
                SET nome_operador = @nome_operador,
                    senha = @senha,
                    ativo = @ativo
                WHERE id_operador = @id_operador;";

                    sqLiteConnector.LimparParametros();
                    sqLiteConnector.ComandoAdicionarParametro("@id_operador", operador.IdOperador);
                    sqLiteConnector.ComandoAdicionarParametro("@nome_operador", operador.NomeOperador);
                    sqLiteConnector.ComandoAdicionarParametro("@senha", operador.Senha);
                    sqLiteConnector.ComandoAdicionarParametro("@ativo", operador.Ativo);

                    sqLiteConnector.ExecutarComando(scriptSql, CommandType.Text);
                    // Reports the id it was given; the number of affected rows is not checked.
                    resultado = $"upd_ok|{operador.IdOperador}";
                }

                sqLiteConnector.CommitTran();
            }
            catch (Exception ex)
            {
                // Undoes the partial write before the message is packed into the result.
                sqLiteConnector.RollbackTran();
                resultado = "erro|" + ex.Message;
            }
            finally
            {
                sqLiteConnector.CloseSqlConnection();
            }

            return resultado;
        }

        /// <summary>
        /// Only IdOperador, Senha and NomeOperador of the argument act as filters; errors close the
        /// connection and are rethrown unchanged.
        /// </summary>
        public List<OperadorModel> OperadorGetLista(OperadorModel operador)
        {
            var lista = new List<OperadorModel>();
            try
            {


                // Id 0 and an empty Senha switch their filters off, and the name is matched as a
                // substring. When the name text equals the id as text, the name filter becomes
                // '%%', e.g. IdOperador 5 with NomeOperador "5" returns operator 5 whatever its
                // name. A null Senha or name is sent as DB null, which makes those comparisons
                // unknown, so no row is returned.
                string scriptSql = @"
                    
        SELECT 
            id_operador,
            nome_operador,
            senha,
            ativo
        FROM 
            operador_comanda
        WHERE 
            (@id_operador = 0 OR id_operador = @id_operador) AND
            (@senha = '' OR senha = @senha) AND
            nome_operador LIKE '%' || 
                (CASE WHEN CAST(@id_operador AS TEXT) = @nome_operador THEN '' ELSE @nome_operador END) || '%';
    
                         ";

                sqLiteConnector.LimparParametros();
                sqLiteConnector.ComandoAdicionarParametro("@id_operador", operador.IdOperador);
                sqLiteConnector.ComandoAdicionarParametro("@senha", operador.Senha);
                sqLiteConnector.ComandoAdicionarParametro("@nome_operador", operador.NomeOperador);

                sqLiteConnector.OpenSqlConnection();

                DataTable tabelaResultado = sqLiteConnector.ExecutarConsulta(scriptSql, CommandType.Text);

                foreach (DataRow row in tabelaResultado.Rows)
                {
                    // Convert.ToInt32 accepts SQLite's 64-bit integers but throws on DB null,
                    // while ToString on DB null gives an empty string.
                    lista.Add(new OperadorModel
                    {
                        IdOperador = Convert.ToInt32(row["id_operador"]),
                        NomeOperador = row["nome_operador"].ToString(),
                        Senha = row["senha"].ToString(),
                        Ativo = Convert.ToInt32(row["ativo"])
                    });
                }
                sqLiteConnector.CloseSqlConnection();
            }
            catch (Exception)
            {
                sqLiteConnector.CloseSqlConnection();
                throw;
            }


            return lista;
        }


    }
}
