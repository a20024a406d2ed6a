/*
 * Reads and writes comandas, and the products and items attached to them, in an SQLite database
 * through one SQLiteConnector held by the DAO. Every method follows the same sequence on that
 * connector: clear parameters, add its own, open the connection, run SQL, then close. The list and
 * lookup methods rethrow any failure after closing the connection. ComandaManter works
 * differently: it runs its duplicate-number check and its write inside one transaction and reports
 * the outcome as a string such as "ins_ok|7", "upd_ok|7" or "erro|message". A plain text message
 * is returned instead when the number is already taken.
 */
using Dravavan.TerminalConsultaServer.Dao.SQLite;
using Dravavan.TerminalConsultaServer.Model;
using System;
using System.Collections.Generic;
using System.Data;

namespace Dravavan.TerminalConsultaServer.Dao
{
    /// <summary>
    /// All methods share one connector instance, so its parameter list and connection state carry
    /// over between calls; each method therefore clears the parameters first and closes the
    /// connection on both the success and the failure path.
    /// </summary>
    public class ComandaDao
    {
        /// <summary>
        /// Created once in the constructor and reused by every call on this DAO instance.
        /// </summary>
        private SQLiteConnector sqLiteConnector;

        public ComandaDao()
        {
            sqLiteConnector = new SQLiteConnector();
        }

        /// <summary>
        /// Only the number and description on the given model are used as filters; the id, ativo
        /// and aberta values on it are ignored. Rows are mapped field by field into new models, and
        /// an empty table gives an empty list.
        /// </summary>
        public List<ComandaModel> ComandaGetLista(ComandaModel comanda)
        {
            List<ComandaModel> listaComanda = new List<ComandaModel>();

            // An empty @numero turns the first condition into numero_comanda = numero_comanda, so
            // it matches every row. The description is always matched as a substring. For example,
            // number "" and description "mesa" returns every comanda whose description contains
            // "mesa", sorted by number. Number "12" and description "" returns only comanda 12.
            string sql = @"
        SELECT 
            id_comanda,
            descricao_comanda,
            numero_comanda, 
            ativo,
            aberta
        FROM 
            comanda
        WHERE numero_comanda = (CASE WHEN @numero = '' THEN numero_comanda ELSE @numero END) AND
descricao_comanda  LIKE '%' || @descricao || '%'
        ORDER BY numero_comanda;";

            try
            {
                // Clearing first keeps parameters left over from an earlier call on the shared
                // connector out of this query.
                sqLiteConnector.LimparParametros();
                sqLiteConnector.ComandoAdicionarParametro("@descricao", comanda.DescricaoComanda);
                sqLiteConnector.ComandoAdicionarParametro("@numero", comanda.NumeroComanda);

                sqLiteConnector.OpenSqlConnection();
                DataTable dt = sqLiteConnector.ExecutarConsulta(sql, CommandType.Text);

                foreach (DataRow row in dt.Rows)
                {
                    listaComanda.Add(new ComandaModel
                    {
                        IdComanda = Convert.ToInt32(row["id_comanda"]),
                        DescricaoComanda = row["descricao_comanda"].ToString(),
                        NumeroComanda = row["numero_comanda"].ToString(),
                        Ativo = Convert.ToInt32(row["ativo"]),
                        Aberta = Convert.ToInt32(row["aberta"])
                    });
                }
                // The connection is closed here on success and in the catch on failure; the catch
                // then rethrows, so callers see the original exception.
                sqLiteConnector.CloseSqlConnection();
            }
            catch (Exception)
            {
                sqLiteConnector.CloseSqlConnection();
                throw;
            }
            return listaComanda;
        }

        /// <summary>
        /// Returns "ins_ok|&lt;new id&gt;" after an insert or "upd_ok|&lt;id&gt;" after an update.
        /// It returns the bare text "NUMERO DE COMANDA JÁ ESTÁ SENDO UTILIZADO" when the number
        /// belongs to another comanda, and "erro|&lt;message&gt;" on any exception, which is never
        /// rethrown.
        /// </summary>
        public string ComandaManter(ComandaModel comanda)
        {
            string retorno = string.Empty;

            try
            {
                sqLiteConnector.OpenSqlConnection();
                // The uniqueness check and the write run in the same transaction, so a rolled-back
                // duplicate leaves nothing written.
                sqLiteConnector.BeginTran();

                // An id of 0 marks a comanda that has not been saved yet; any other value is
                // treated as an existing row to update.
                if (comanda.IdComanda == 0)
                {
                    // 🔹 Verificar se já existe número de comanda
                    sqLiteConnector.LimparParametros();
                    sqLiteConnector.ComandoAdicionarParametro("@numero_comanda", comanda.NumeroComanda);

                    string sqlVerifica = "SELECT * FROM comanda WHERE numero_comanda = @numero_comanda";
                    DataTable dtVerifica = sqLiteConnector.ExecutarConsulta(sqlVerifica, CommandType.Text);

                    // Any existing row with the same number blocks the insert. The early return
                    // still passes through the finally block, which closes the connection.
                    if (dtVerifica.Rows.Count > 0)
                    {
                        retorno = "NUMERO DE COMANDA JÁ ESTÁ SENDO UTILIZADO";
                        sqLiteConnector.RollbackTran();
                        return retorno;
                    }

                    // 🔹 Inserir comanda nova e obter o id gerado
                    sqLiteConnector.LimparParametros();
                    sqLiteConnector.ComandoAdicionarParametro("@descricao_comanda", comanda.DescricaoComanda);
                    sqLiteConnector.ComandoAdicionarParametro("@numero_comanda", comanda.NumeroComanda);
                    sqLiteConnector.ComandoAdicionarParametro("@ativo", comanda.Ativo);
                    // New comandas are always stored with aberta = 0, whatever the model holds.
                    sqLiteConnector.ComandoAdicionarParametro("@aberta", 0);

                    // The INSERT and SELECT last_insert_rowid() go out as one command, so the
                    // string coming back is the id SQLite generated for this row. That id is then
                    // embedded in the "ins_ok|" reply.
                    string sqlInsert = @"
                INSERT INTO comanda (descricao_comanda, numero_comanda, ativo, aberta)
                VALUES (@descricao_comanda, @numero_comanda, @ativo, @aberta);

                SELECT last_insert_rowid();";

                    string idComanda = sqLiteConnector.ExecutarComando(sqlInsert, CommandType.Text);

                    retorno = "ins_ok|" + idComanda;
                }
                else
                {
                    // 🔹 Atualizar comanda existente
                    sqLiteConnector.LimparParametros();
                    sqLiteConnector.ComandoAdicionarParametro("@numero_comanda", comanda.NumeroComanda);
                    sqLiteConnector.ComandoAdicionarParametro("@id_comanda", comanda.IdComanda);

                    // The row's own id is excluded, so saving comanda 3 with its unchanged number
                    // 15 passes. Changing comanda 3 to number 20 while comanda 8 already uses 20
                    // is rejected.
                    string sqlVerifica = "SELECT * FROM comanda WHERE numero_comanda = @numero_comanda AND id_comanda <> @id_comanda";
                    DataTable dtVerifica = sqLiteConnector.ExecutarConsulta(sqlVerifica, CommandType.Text);

                    if (dtVerifica.Rows.Count > 0)
                    {
                        retorno = "NUMERO DE COMANDA JÁ ESTÁ SENDO UTILIZADO";
                        sqLiteConnector.RollbackTran();
                        return retorno;
                    }

                    sqLiteConnector.LimparParametros();
                    sqLiteConnector.ComandoAdicionarParametro("@descricao_comanda", comanda.DescricaoComanda);
                    sqLiteConnector.ComandoAdicionarParametro("@numero_comanda", comanda.NumeroComanda);
                    sqLiteConnector.ComandoAdicionarParametro("@ativo", comanda.Ativo);
                    sqLiteConnector.ComandoAdicionarParametro("@id_comanda", comanda.IdComanda);

                    // The update changes description, number and ativo only; aberta keeps its
                    // stored value.
                    string sqlUpdate = @"
                UPDATE comanda
                SET descricao_comanda = @descricao_comanda,
                    numero_comanda = @numero_comanda,
                    ativo = @ativo
                WHERE id_comanda = @id_comanda;";

                    sqLiteConnector.ExecutarComando(sqlUpdate, CommandType.Text);

                    retorno = $"upd_ok|{comanda.IdComanda}";
                }

                // Reached only when neither duplicate check returned early, so both branches
                // commit here.
                sqLiteConnector.CommitTran();
            }
            catch (Exception ex)
            {
                // Any failure after BeginTran rolls back, then the message is turned into the
                // "erro|" reply instead of being rethrown.
                sqLiteConnector.RollbackTran();
                retorno = "erro|" + ex.Message;
            }
            finally
            {
                // Runs after every path, including the early duplicate returns.
                sqLiteConnector.CloseSqlConnection();
            }

            return retorno;
        }

        /// <summary>
        /// Runs the item stored procedure with the session id, the product id, its sale price, the
        /// quantity and the operator. The item is always sent as not cancelled. Returns whatever
        /// string the connector gives back.
        /// </summary>
        public string ComandaProdutoManter(OperacaoComandaModel comanda, ItemOperacaoComandaModel itemComanda)
        {
            string retorno = string.Empty;

            try
            {
                sqLiteConnector.LimparParametros();
                sqLiteConnector.ComandoAdicionarParametro("@id_produto", itemComanda.Produto.IdProduto);
                sqLiteConnector.ComandoAdicionarParametro("@preco_venda", itemComanda.Produto.PrecoVenda);
                sqLiteConnector.ComandoAdicionarParametro("@quantidade", itemComanda.Quantidade);
                sqLiteConnector.ComandoAdicionarParametro("@cancelado", 0);
                sqLiteConnector.ComandoAdicionarParametro("@id_operacao_comanda", comanda.IdOperacaoComanda);
                sqLiteConnector.ComandoAdicionarParametro("@id_operador", itemComanda.Operador.IdOperador);

                sqLiteConnector.OpenSqlConnection();
                retorno = sqLiteConnector.ExecutarComando("usp_item_comanda_manter", CommandType.StoredProcedure);

                sqLiteConnector.CloseSqlConnection();
            }
            catch (Exception)
            {
                sqLiteConnector.CloseSqlConnection();
                throw;
            }

            return retorno;
        }

        /// <summary>
        /// Looks a product up by barcode in produto_ean. When the code matches, it returns a model
        /// with id, matched code, name, sale price, scale flag and unit abbreviation.
        /// </summary>
        public ProdutoModel GetProduto(string codigo)
        {
            ProdutoModel produto = new ProdutoModel();

            // A product reaches the result only if it has a unit of measure row, because both
            // joins are INNER JOIN. If several rows come back, only the first one is used.
            string sql = @"
        SELECT DISTINCT
            t1.id_produto,
            t2.ean AS codigo,
            t1.descricao_produto,
            t1.preco_venda,
            t1.produto_balanca,
            t3.sigla
        FROM 
            produto t1
        INNER JOIN 
            produto_ean t2 ON t1.id_produto = t2.id_produto
        INNER JOIN 
            unidade_medida t3 ON t1.id_unidade_medida = t3.id_unidade_medida
        WHERE 
            t2.ean = @codigo;
    ";

            try
            {
                sqLiteConnector.LimparParametros();
                sqLiteConnector.ComandoAdicionarParametro("@codigo", codigo);

                sqLiteConnector.OpenSqlConnection();
                DataTable dt = sqLiteConnector.ExecutarConsulta(sql, CommandType.Text);

                if (dt.Rows.Count > 0)
                {
                    produto = new ProdutoModel
                    {
                        IdProduto = Convert.ToInt32(dt.Rows[0]["id_produto"]),
                        CodigoProduto = dt.Rows[0]["codigo"].ToString(),
                        NomeProduto = dt.Rows[0]["descricao_produto"].ToString(),
                        PrecoVenda = Convert.ToDecimal(dt.Rows[0]["preco_venda"]),
                        ProdutoBalanca = Convert.ToInt32(dt.Rows[0]["produto_balanca"]),
                        SiglaUnidadeMedida = dt.Rows[0]["sigla"].ToString()
                    };
                }
                else
                {
                    // This exception is caught by the catch below, which closes the connection and
                    // rethrows it unchanged. Callers therefore receive "PRODUTO NÃO ENCONTRADO."
                    // for an unknown code.
                    throw new Exception("PRODUTO NÃO ENCONTRADO.");
                }

                sqLiteConnector.CloseSqlConnection();
            }
            catch (Exception)
            {
                sqLiteConnector.CloseSqlConnection();
                throw;
            }

            return produto;
        }

        /// <summary>
        /// Items are appended to the list already on the given model and existing entries are kept,
        /// so calling twice adds every row twice. Only the given session's items are read.
        /// </summary>
        public OperacaoComandaModel ComandaGetListaItens(OperacaoComandaModel comanda)
        {
            try
            {
                sqLiteConnector.LimparParametros();
                sqLiteConnector.ComandoAdicionarParametro("@id_operacao_comanda", comanda.IdOperacaoComanda);
                sqLiteConnector.OpenSqlConnection();

                string sql = @"
        SELECT
            t1.id_produto,
            t1.produto AS descricao_produto,
            t1.preco_venda,
            t1.id_operador,
            t2.nome_operador,
            t1.sequencia,
            t1.quantidade,
            t1.valor_total
        FROM
            item_operacao_comanda t1
        INNER JOIN
            operador_comanda t2 ON t1.id_operador = t2.id_operador
        WHERE
            t1.id_operacao_comanda = @id_operacao_comanda
        ORDER BY
            t1.sequencia;";

                DataTable dt = sqLiteConnector.ExecutarConsulta(sql, CommandType.Text);
                foreach (DataRow row in dt.Rows)
                {
                    // The name comes from the item's own produto column and the total from its
                    // stored valor_total, not from the product table or from quantity times price.
                    var item = new ItemOperacaoComandaModel
                    {
                        Produto = new ProdutoModel
                        {
                            IdProduto = Convert.ToInt32(row["id_produto"]),
                            NomeProduto = row["descricao_produto"].ToString(),
                            PrecoVenda = Convert.ToDecimal(row["preco_venda"])
                        },
                        Operador = new OperadorModel
                        {
                            IdOperador = Convert.ToInt32(row["id_operador"]),
                            NomeOperador = row["nome_operador"].ToString()
                        },
                        Sequencia = Convert.ToInt32(row["sequencia"]),
                        Quantidade = Convert.ToDecimal(row["quantidade"]),
                        ValorTotal = Convert.ToDecimal(row["valor_total"])
                    };

                    comanda.ListaItenComanda.Add(item);
                }

                sqLiteConnector.CloseSqlConnection();
            }
            catch (Exception)
            {
                sqLiteConnector.CloseSqlConnection();
                throw;
            }

            return comanda;
        }
    }
}
