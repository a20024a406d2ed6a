/*
 * Wraps one SQLite connection to database/comanda.db under the application's base directory, with
 * an optional transaction and a list of pending parameters kept as instance state. Callers clear
 * the list, add named parameters, open the connection, optionally begin a transaction, then run
 * ExecutarComando for a scalar or ExecutarConsulta for a DataTable. Each run copies the pending
 * parameters into a fresh command and clears the list afterwards, even on failure, so parameters
 * do not carry over to the next statement. Open, close and transaction errors are rewrapped in a
 * plain Exception with a descriptive prefix.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;

namespace Dravavan.TerminalConsultaServer.Dao.SQLite
{
    public class SQLiteConnector
    {
        private SQLiteConnection connection;
        /// <summary>
        /// Set by BeginTran; ExecutarComando attaches it to each scalar command.
        /// </summary>
        private SQLiteTransaction transaction;
        /// <summary>
        /// Pending parameters by name, kept apart from any command so they can be gathered before
        /// the connection is open.
        /// </summary>
        private List<SQLiteParameter> sqliteParameterCollection = new List<SQLiteParameter>();

        /// <summary>
        /// Only builds the connection; path or file problems surface at OpenSqlConnection, not
        /// here.
        /// </summary>
        public SQLiteConnector()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string caminhoBanco = System.IO.Path.Combine(baseDir, "database", "comanda.db");
            string conexao = $"Data Source={caminhoBanco};Version=3;";
            connection = new SQLiteConnection(conexao);
        }

        public void LimparParametros()
        {
            sqliteParameterCollection.Clear();
        }

        public void ComandoAdicionarParametro(string nomeParametro, object valorParametro)
        {
            var parametroExistente = sqliteParameterCollection.FirstOrDefault(p => p.ParameterName == nomeParametro);
            if (parametroExistente != null)
            {
                parametroExistente.Value = valorParametro ?? DBNull.Value;
            }
            else
            {
                sqliteParameterCollection.Add(new SQLiteParameter(nomeParametro, valorParametro ?? DBNull.Value));
            }
        }

        /// <summary>
        /// An already open connection is left alone, so callers may open more than once.
        /// </summary>
        public void OpenSqlConnection()
        {
            try
            {
                if (connection.State != ConnectionState.Open)
                    connection.Open();
            }
            catch (Exception e)
            {
                throw new Exception("Erro ao abrir conexão com o SQLite:\n" + e.Message);
            }
        }

        /// <summary>
        /// Skips a connection that is already closed, which lets finally blocks call it after a
        /// failed open.
        /// </summary>
        public void CloseSqlConnection()
        {
            try
            {
                if (connection.State != ConnectionState.Closed)
                    connection.Close();
            }
            catch (Exception e)
            {
                throw new Exception("Erro ao fechar conexão com o SQLite:\n" + e.Message);
            }
        }

        /// <summary>
        /// Needs an open connection; the new transaction replaces the field's previous value.
        /// </summary>
        public void BeginTran()
        {
            try
            {
                transaction = connection.BeginTransaction();
            }
            catch (Exception e)
            {
                throw new Exception("Erro ao abrir transação com o SQLite:\n" + e.Message);
            }
        }

        /// <summary>
        /// Does nothing when no transaction was ever begun.
        /// </summary>
        public void CommitTran()
        {
            try
            {
                transaction?.Commit();
            }
            catch (Exception e)
            {
                throw new Exception("Erro ao fechar transação com o SQLite:\n" + e.Message);
            }
        }

        public void RollbackTran()
        {
            try
            {
                transaction?.Rollback();
            }
            catch (Exception e)
            {
                throw new Exception("Erro ao realizar rollback da transação com o SQLite:\n" + e.Message);
            }
        }

        /// <summary>
        /// Runs the statement or batch with ExecuteScalar and returns the first column of the first
        /// result row as text, or null when there is none, as for a plain UPDATE.
        /// </summary>
        public string ExecutarComando(string scriptSql, CommandType commandType)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(scriptSql, connection))
            {
                cmd.CommandType = commandType;
                // The timeout is in seconds, so 7200 allows two hours.
                cmd.CommandTimeout = 7200;

                foreach (var p in sqliteParameterCollection)
                {
                    // Values are copied into the command's own parameters rather than the stored
                    // objects being added.
                    cmd.Parameters.AddWithValue(p.ParameterName, p.Value ?? DBNull.Value);
                }

                try
                {
                    cmd.Transaction = transaction; // Garanta que a transação é atribuída
                    var resultado = cmd.ExecuteScalar();
                    return resultado?.ToString();
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    // Each call consumes the pending parameters; a caller running a second
                    // statement must add them again.
                    LimparParametros(); // Garante a limpeza dos parâmetros após o uso
                }
            }
        }

        /// <summary>
        /// Returns every row of the query in a new DataTable; unlike ExecutarComando, the command
        /// gets no transaction.
        /// </summary>
        public DataTable ExecutarConsulta(string scriptSql, CommandType tipoComando)
        {
            DataTable dt = new DataTable();
            using (SQLiteCommand cmd = new SQLiteCommand(scriptSql, connection))
            {
                cmd.CommandType = tipoComando;
                cmd.CommandTimeout = 7200;

                foreach (var p in sqliteParameterCollection)
                {
                    cmd.Parameters.AddWithValue(p.ParameterName, p.Value ?? DBNull.Value);
                }

                try
                {
                    using (SQLiteDataAdapter da = new SQLiteDataAdapter(cmd))
                    {
                        da.Fill(dt);
                    }
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    LimparParametros(); // Garante a limpeza dos parâmetros após o uso
                }
            }

            return dt;
        }
    }
}
