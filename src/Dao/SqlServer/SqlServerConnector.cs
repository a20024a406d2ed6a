/*
 * Gives SQL Server the same call pattern as the SQLite connector: a connection from a fixed string
 * using integrated Windows security, an optional transaction, and a pending parameter collection
 * copied into each command. Unlike the SQLite version, parameters stay in the collection after a
 * command runs, repeated names are appended rather than replaced, and open and close do not check
 * the connection's state. Callers therefore clear parameters before each statement and pair each
 * open with one close.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Dravavan.TerminalConsultaServer.Dao.SqlServer
{
    public class SqlServerConnector
    {
        SqlConnection connection;
        SqlTransaction transaction;
        /// <summary>
        /// SqlParameterCollection has no public constructor, so one is taken from a throwaway
        /// SqlCommand to hold parameters between calls.
        /// </summary>
        SqlParameterCollection sqlParameterCollection = new SqlCommand().Parameters;

        public SqlServerConnector()
        {
            string conexao = @"Data Source=.\;Initial Catalog=dravavan_versao1.0;Integrated Security=True";
            connection = new SqlConnection(conexao);
        }

        public void LimparParametros()
        {
            sqlParameterCollection.Clear();
        }

        /// <summary>
        /// Appends every time, so the same name added twice gives the command two parameters with
        /// that name; null becomes DBNull.Value.
        /// </summary>
        public void ComandoAdicionarParametro(string nomeParametro, object valorParametro)
        {
            try
            {
                sqlParameterCollection.Add(new SqlParameter(nomeParametro, valorParametro ?? DBNull.Value));
            }
            catch (Exception)
            {

                throw;
            }
        }

        /// <summary>
        /// SqlConnection throws when opened while already open, and that error is rewrapped here
        /// too.
        /// </summary>
        public void OpenSqlConnection()
        {
            try
            {
                connection.Open();
            } catch (Exception e)
            {
                throw new Exception("Erro ao abrir conexão com o Sql Server:\n" + e.Message);
            }
        }

        public void CloseSqlConnection()
        {
            try
            {
                connection.Close();
            } catch (Exception e)
            {
                throw new Exception("Erro ao fechar conexão com o Sql Server:\n" + e.Message);
            }
        }

        public void BeginTran()
        {
            try
            {
                transaction = connection.BeginTransaction();
            } catch (Exception e)
            {
                throw new Exception("Erro ao abrir transação com o Sql Server:\n" + e.Message);
            }

            
        }

        /// <summary>
        /// Before any BeginTran the transaction is null, and the resulting exception is rewrapped
        /// with the commit message.
        /// </summary>
        public void CommitTran()
        {
            try
            {
                transaction.Commit();
            }
            catch (Exception e)
            {
                throw new Exception("Erro ao fechar transação com o Sql Server:\n" + e.Message);
            }
        }

        /// <summary>
        /// Returns the first column of the first row as text, or null when the batch yields none.
        /// </summary>
        public string ExecutarComando(string nomeProcedureScripSql, CommandType commandType)
        {
            using(SqlCommand sqlCommand = new SqlCommand(nomeProcedureScripSql, connection))
            {
                sqlCommand.CommandType = commandType;
                sqlCommand.CommandTimeout = 7200;
                foreach (SqlParameter param in sqlParameterCollection)
                {
                    // Each stored parameter is cloned because ADO.NET lets a SqlParameter belong
                    // to only one collection at a time.
                    sqlCommand.Parameters.Add(new SqlParameter(param.ParameterName, param.Value));
                }

                try
                {
                    // SQL Server requires commands on a connection with a pending local
                    // transaction to carry that transaction.
                    sqlCommand.Transaction = transaction;
                    var resultado = sqlCommand.ExecuteScalar();
                    return resultado?.ToString();

                }
                catch (Exception)
                {

                    throw;
                }
            }
        }

        /// <summary>
        /// No transaction is attached, so running it while a BeginTran transaction is pending on
        /// this connection makes the command fail.
        /// </summary>
        public DataTable ExecutarConsulta(string nomeProcedureScriptSql, CommandType tipoComando)
        {
            DataTable dt = new DataTable();
            using(SqlCommand sqlCommand = new SqlCommand(nomeProcedureScriptSql, connection))
            {
                sqlCommand.CommandType = tipoComando;
                sqlCommand.CommandTimeout = 7200;
                // The adapter wraps this command object, so parameters added below are still sent
                // by Fill.
                SqlDataAdapter da = new SqlDataAdapter(sqlCommand);
                foreach (SqlParameter param in sqlParameterCollection)
                {
                    sqlCommand.Parameters.Add(new SqlParameter(param.ParameterName, param.Value));
                }
                try
                {
                    da.Fill(dt);
                    
                }
                catch (Exception)
                {

                    throw;
                }
            }

            return dt;
        }
    }
}
