/*
 * Maintains terminals in the SQLite terminal table through its own SQLiteConnector: saving,
 * listing by description and fetching one by IP address. TerminalManter first counts other
 * terminals with the same endereco_ip after beginning the transaction, refuses the save when one
 * exists, and otherwise inserts when IdTerminal is 0 or updates the row with that id. The save
 * reports its outcome as a pipe-separated string, while the two readers throw. Each method clears
 * the connector's parameters before adding its own and closes the connection before returning, on
 * success or failure.
 */
using Dravavan.TerminalConsultaServer.Dao.SQLite;
using System;
using System.Collections.Generic;
using System.Data;

namespace Dravavan.TerminalConsultaServer.Dao
{
    public class TerminalDao
    {

        /// <summary>
        /// Shared by all three methods; each call opens and closes the connection itself.
        /// </summary>
        SQLiteConnector sqLiteConnector;

        public TerminalDao()
        {
            sqLiteConnector = new SQLiteConnector();
        }
        /// <summary>
        /// Returns "ins_ok|&lt;new id&gt;", "upd_ok|&lt;id&gt;" or "erro|&lt;message&gt;" rather
        /// than throwing database errors; the address check and the write run on the same open
        /// connection after BeginTran.
        /// </summary>
        public string TerminalManter(Model.TerminalModel terminalModel)
        {
            string resultado = string.Empty;
            try
            {
                sqLiteConnector.OpenSqlConnection();
                sqLiteConnector.BeginTran();

                // Verificar se já existe um terminal com o mesmo endereco_ip
                string scriptVerificar = terminalModel.IdTerminal == 0
                    ? "SELECT COUNT(*) FROM terminal WHERE endereco_ip = @endereco_ip;"
                    : "SELECT COUNT(*) FROM terminal WHERE endereco_ip = @endereco_ip AND id_terminal <> @id_terminal;";

                // In the edit case the terminal's own row is excluded, so saving a terminal with
                // its current address is not a conflict; only other rows with that address are
                // counted.
                sqLiteConnector.LimparParametros();
                sqLiteConnector.ComandoAdicionarParametro("@endereco_ip", terminalModel.EnderecoIp);
                if (terminalModel.IdTerminal > 0)
                    sqLiteConnector.ComandoAdicionarParametro("@id_terminal", terminalModel.IdTerminal);

                // COUNT(*) comes back as text such as "0" or "2", and anything above zero blocks
                // the save; ExecutarComando also clears the parameters here.
                bool enderecoExiste = Convert.ToInt32(sqLiteConnector.ExecutarComando(scriptVerificar, CommandType.Text)) > 0;

                if (enderecoExiste)
                {
                    // Leaves through the finally block, which closes the connection; no insert or
                    // update has run yet.
                    return $"erro|ENDEREÇO DE IP JÁ ESTÁ SENDO UTILIZADO POR OUTRO TERMINAL";
                }

                // Se for um novo terminal, realizar INSERT
                if (terminalModel.IdTerminal == 0)
                {
                    string scriptSql = @"
                INSERT INTO terminal (endereco_ip, ativo, autentica_senha, descricao)
                VALUES (@endereco_ip, @ativo, @autentica_senha, @descricao);
                SELECT last_insert_rowid();";

                    sqLiteConnector.LimparParametros();
                    sqLiteConnector.ComandoAdicionarParametro("@endereco_ip", terminalModel.EnderecoIp);
                    sqLiteConnector.ComandoAdicionarParametro("@ativo", terminalModel.Ativo);
                    sqLiteConnector.ComandoAdicionarParametro("@autentica_senha", terminalModel.AutenticaSenha);
                    sqLiteConnector.ComandoAdicionarParametro("@descricao", terminalModel.Descricao);

                    // The batch ends with last_insert_rowid(), so the scalar is the key SQLite
                    // just assigned.
                    int novoId = Convert.ToInt32(sqLiteConnector.ExecutarComando(scriptSql, CommandType.Text));
                    resultado = $"ins_ok|{novoId}";
                }
                else
                {
                    // Caso contrário, realizar UPDATE
                    string scriptSql = @"
                UPDATE terminal
                SET endereco_ip = @endereco_ip,
                    ativo = @ativo,
                    autentica_senha = @autentica_senha,
                    descricao = @descricao
                WHERE id_terminal = @id_terminal;";

                    // The check consumed the earlier parameters, so the full set, including
                    // @id_terminal, is added again.
                    sqLiteConnector.LimparParametros();
                    sqLiteConnector.ComandoAdicionarParametro("@endereco_ip", terminalModel.EnderecoIp);
                    sqLiteConnector.ComandoAdicionarParametro("@ativo", terminalModel.Ativo);
                    sqLiteConnector.ComandoAdicionarParametro("@autentica_senha", terminalModel.AutenticaSenha);
                    sqLiteConnector.ComandoAdicionarParametro("@descricao", terminalModel.Descricao);
                    sqLiteConnector.ComandoAdicionarParametro("@id_terminal", terminalModel.IdTerminal);

                    sqLiteConnector.ExecutarComando(scriptSql, CommandType.Text);
                    // Reports the given id without checking that a row with that id existed.
                    resultado = $"upd_ok|{terminalModel.IdTerminal}";
                }

                sqLiteConnector.CommitTran();
            } catch (Exception ex)
            {
                // Any failure, including a failed open or a constraint error, is returned in the
                // erro form.
                resultado = "erro|" + ex.Message;
            } finally
            {

                sqLiteConnector.CloseSqlConnection();
            }

            return resultado;


        }

        /// <summary>
        /// Returns terminals whose descricao contains the given text, ordered by id; an empty
        /// Descricao lists every terminal with a non-null description, and a null one is sent as DB
        /// null, which matches no row.
        /// </summary>
        public List<Model.TerminalModel> TerminalGetLista(Model.TerminalModel terminalModel)
        {
            var lista = new List<Model.TerminalModel>();
            try
            {
                sqLiteConnector.OpenSqlConnection();

                string scriptSql = @"
                  SELECT 
                      id_terminal,
                      endereco_ip,
                      ativo,
                      autentica_senha,
                      descricao
                  FROM 
                      terminal
                  WHERE                       
                      descricao LIKE '%' || @descricao || '%'
                  ORDER BY id_terminal;";

                sqLiteConnector.LimparParametros();
                sqLiteConnector.ComandoAdicionarParametro("@descricao", terminalModel.Descricao);

                DataTable tabelaResultado = sqLiteConnector.ExecutarConsulta(scriptSql, CommandType.Text);

                foreach (DataRow row in tabelaResultado.Rows)
                {
                    lista.Add(new Model.TerminalModel
                    {
                        IdTerminal = Convert.ToInt32(row["id_terminal"]),
                        EnderecoIp = row["endereco_ip"].ToString(),
                        Ativo = Convert.ToInt32(row["ativo"]),
                        AutenticaSenha = Convert.ToInt32(row["autentica_senha"]),
                        Descricao = row["descricao"].ToString()
                    });
                }

            } catch (Exception e)
            {
                // Callers get only the message text, prefixed, in a new Exception.
                throw new Exception("Erro ao consultar terminal: " + e.Message);
            } finally
            {

                sqLiteConnector.CloseSqlConnection();
            }

            return lista;
        }

        /// <summary>
        /// Looks up the terminal whose endereco_ip equals the argument's and returns a new model
        /// built from the first matching row; the argument object is not modified. With no match,
        /// Rows[0] throws, the connection is closed and the exception propagates.
        /// </summary>
        public Model.TerminalModel TerminalGetSingle(Model.TerminalModel terminalModel)
        {
            try
            {
                sqLiteConnector.LimparParametros();
                sqLiteConnector.ComandoAdicionarParametro("@endereco_ip", terminalModel.EnderecoIp);
                sqLiteConnector.ComandoAdicionarParametro("@descricao", terminalModel.Descricao);

                // Parameters can be gathered before opening because they live in the connector,
                // not on the connection.
                sqLiteConnector.OpenSqlConnection();

                string scriptSql = @"
                  SELECT
                      id_terminal,
                      endereco_ip,
                      ativo,
                      autentica_senha,
                      descricao
                  FROM
                      terminal
                  WHERE
                      endereco_ip = @endereco_ip;";

                DataTable tabelaResultado = sqLiteConnector.ExecutarConsulta(scriptSql, CommandType.Text);

                // Only the first row is read; any further terminals with the same address are
                // ignored.
                terminalModel = new Model.TerminalModel()
                {
                    IdTerminal = Convert.ToInt32(tabelaResultado.Rows[0]["id_terminal"]),
                    Descricao = tabelaResultado.Rows[0]["descricao"].ToString(),
                    EnderecoIp = tabelaResultado.Rows[0]["endereco_ip"].ToString(),
                    Ativo = Convert.ToInt32(tabelaResultado.Rows[0]["ativo"]),
                    AutenticaSenha = Convert.ToInt32(tabelaResultado.Rows[0]["autentica_senha"]),
                };

                sqLiteConnector.CloseSqlConnection();
            } catch (Exception)
            {
                sqLiteConnector.CloseSqlConnection();
                throw;
            }

            return terminalModel;
        }


    }
}
