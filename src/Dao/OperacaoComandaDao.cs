/*
 * Manages comanda sessions (operacao_comanda rows) and their items in SQLite through one
 * SQLiteConnector held by the DAO. OperacaoComandaManter opens a session, or returns the one
 * already open for that comanda, and updates sessions later. ItemOperacaoComandaManter adds or
 * cancels an item and then recomputes the session's total and active item count in the same
 * transaction. That recomputation is what keeps valor_total_operacao and quantidade_item on a
 * session in step with its items. The two read methods list sessions, filtered by sentinel values,
 * and a session's items; LimparComanda deletes a session row.
 */
using Dravavan.TerminalConsultaServer.Dao.SQLite;
using Dravavan.TerminalConsultaServer.Model;
using System;
using System.Collections.Generic;
using System.Data;


namespace Dravavan.TerminalConsultaServer.Dao
{
    /// <summary>
    /// Every method reuses the single connector field, clears its parameters before adding new
    /// ones, and opens the connection itself.
    /// </summary>
    public class OperacaoComandaDao
    {
        private SQLiteConnector sqLiteConnector;

        public OperacaoComandaDao()
        {
            sqLiteConnector = new SQLiteConnector();
        }

        /// <summary>
        /// Writes go inside one transaction. The caller's own model is returned, with
        /// IdOperacaoComanda and Mensagem filled in. Mensagem is "em_aberto|&lt;id&gt;",
        /// "ins_ok|&lt;id&gt;", "upd_ok|&lt;id&gt;" or "erro|&lt;message&gt;"; exceptions are not
        /// rethrown.
        /// </summary>
        public OperacaoComandaModel OperacaoComandaManter(OperacaoComandaModel operacao)
        {
            // retorno is the same object as operacao, so every assignment to it below also changes
            // the caller's model.
            var retorno = operacao;

            try
            {
                sqLiteConnector.OpenSqlConnection();
                sqLiteConnector.BeginTran();

                // An id of 0 means a new session. Other values update the existing row with that
                // id.
                if (operacao.IdOperacaoComanda == 0)
                {
                    // 🔹 Verificar se já existe operação aberta para a comanda
                    sqLiteConnector.LimparParametros();
                    sqLiteConnector.ComandoAdicionarParametro("@id_comanda", operacao.Comanda.IdComanda);
                    // situacao = 1 is the value this check treats as an open session; only one
                    // such row per comanda is looked for.
                    string queryVerifica = "SELECT id_operacao_comanda FROM operacao_comanda WHERE id_comanda = @id_comanda AND situacao = 1";
                    DataTable dt = sqLiteConnector.ExecutarConsulta(queryVerifica, CommandType.Text);

                    if (dt.Rows.Count > 0)
                    {
                        // The open session's id is written into the message and then parsed back
                        // out of it. For example, comanda 5 with open session 12 gives Mensagem
                        // "em_aberto|12" and IdOperacaoComanda 12; the caller's session is reused
                        // rather than a second one being inserted.
                        retorno.Mensagem = $"em_aberto|{dt.Rows[0]["id_operacao_comanda"]}";
                        sqLiteConnector.RollbackTran();
                        var retornoAbertura = retorno.Mensagem.Split('|');
                        retorno.IdOperacaoComanda = Convert.ToInt32(retornoAbertura[1]);
                        return retorno;
                    }

                    // 🔹 Inserir operação e retornar o último rowid
                    sqLiteConnector.LimparParametros();
                    sqLiteConnector.ComandoAdicionarParametro("@id_comanda", operacao.Comanda.IdComanda);
                    sqLiteConnector.ComandoAdicionarParametro("@situacao", operacao.Situacao);
                    sqLiteConnector.ComandoAdicionarParametro("@quantidade_item", operacao.QuantidadeItem);
                    sqLiteConnector.ComandoAdicionarParametro("@id_operador_abertura", operacao.OperadorAbertura.IdOperador);
                    // Dates are stored as text in the "yyyy-MM-dd HH:mm:ss" format, which
                    // OperacaoComandaGetLista later parses back with Convert.ToDateTime.
                    sqLiteConnector.ComandoAdicionarParametro("@data_hora_abertura", operacao.DataHoraAbertura.ToString("yyyy-MM-dd HH:mm:ss"));
                    sqLiteConnector.ComandoAdicionarParametro("@id_terminal", operacao.Terminal.IdTerminal);
                    sqLiteConnector.ComandoAdicionarParametro("@data_hora_ultima_alteracao", operacao.DataHoraUltimaAlteracao.ToString("yyyy-MM-dd HH:mm:ss"));
                    sqLiteConnector.ComandoAdicionarParametro("@id_operador_ultima_alteracao", operacao.OperadorUltimaAlteracao.IdOperador);
                    // A new session starts with a zero total. ItemOperacaoComandaManter replaces
                    // it after each item change.
                    sqLiteConnector.ComandoAdicionarParametro("@valor_total_operacao", 0);
                    // Não incluir id_operacao_comanda no insert (AUTOINCREMENT). Usar last_insert_rowid().
                    string queryInsert = @"
                INSERT INTO operacao_comanda 
                    (id_comanda, situacao, quantidade_item, id_operador_abertura, data_hora_abertura,
                     id_terminal, data_hora_ultima_alteracao, id_operador_ultima_alteracao, valor_total_operacao)
                VALUES
                    (@id_comanda, @situacao, @quantidade_item, @id_operador_abertura, @data_hora_abertura,
                     @id_terminal, @data_hora_ultima_alteracao, @id_operador_ultima_alteracao, @valor_total_operacao);

                SELECT last_insert_rowid();";

                    var valor = sqLiteConnector.ExecutarComando(queryInsert, CommandType.Text);

                    // If the returned text is not an integer, Convert.ToInt32 throws. The catch
                    // then rolls the transaction back, so the inserted row is undone and Mensagem
                    // becomes "erro|...".
                    retorno.IdOperacaoComanda = Convert.ToInt32(valor);
                    retorno.Mensagem = "ins_ok|" + valor;
                }
                else
                {
                    // 🔹 Atualizar operação existente
                    sqLiteConnector.LimparParametros();
                    // The update branch changes only the status, item count, last-change data and
                    // closing time. The comanda, terminal and opening fields keep their stored
                    // values.
                    sqLiteConnector.ComandoAdicionarParametro("@situacao", operacao.Situacao);
                    sqLiteConnector.ComandoAdicionarParametro("@quantidade_item", operacao.QuantidadeItem);
                    sqLiteConnector.ComandoAdicionarParametro("@data_hora_ultima_alteracao", operacao.DataHoraUltimaAlteracao.ToString("yyyy-MM-dd HH:mm:ss"));
                    sqLiteConnector.ComandoAdicionarParametro("@id_operador_ultima_alteracao", operacao.OperadorUltimaAlteracao.IdOperador);
                    // The closing time is written on every update. DataHoraFechamento is a
                    // non-nullable DateTime, so a default value would be stored as "0001-01-01
                    // 00:00:00".
                    sqLiteConnector.ComandoAdicionarParametro("@data_hora_fechamento", operacao.DataHoraFechamento.ToString("yyyy-MM-dd HH:mm:ss"));
                    sqLiteConnector.ComandoAdicionarParametro("@id_operacao_comanda", operacao.IdOperacaoComanda);

                    string queryUpdate = @"
                UPDATE operacao_comanda
                SET situacao = @situacao,
                    quantidade_item = @quantidade_item,
                    data_hora_ultima_alteracao = @data_hora_ultima_alteracao,
                    id_operador_ultima_alteracao = @id_operador_ultima_alteracao,
                    data_hora_fechamento = @data_hora_fechamento
                WHERE id_operacao_comanda = @id_operacao_comanda;";

                    sqLiteConnector.ExecutarComando(queryUpdate, CommandType.Text);
                    retorno.Mensagem = $"upd_ok|{operacao.IdOperacaoComanda}";
                }

                sqLiteConnector.CommitTran();
            }
            catch (Exception ex)
            {
                sqLiteConnector.RollbackTran();
                retorno.Mensagem = "erro|" + ex.Message;
            }

            return retorno;
        }

        /// <summary>
        /// An id of 0 inserts the item and a nonzero id updates only its cancel flag. In both cases
        /// the session's totals are recomputed before commit. Returns "ins_ok|&lt;id&gt;" or
        /// "upd_ok|&lt;id&gt;". On failure it returns the bare exception message, with no "erro|"
        /// prefix.
        /// </summary>
        public string ItemOperacaoComandaManter(ItemOperacaoComandaModel itemOperacaoComanda)
        {
            string retorno = string.Empty;

            try
            {
                try
                {
                    sqLiteConnector.OpenSqlConnection();
                    sqLiteConnector.BeginTran();

                    var sql = string.Empty;

                    if (itemOperacaoComanda.IdItemOperacaoComanda == 0)
                    {
                        // The count includes cancelled items, so sequence numbers keep increasing
                        // after a cancellation. With three items already stored, one of them
                        // cancelled, the new item gets sequence 4.
                        sql = "SELECT COUNT(*) FROM item_operacao_comanda WHERE id_operacao_comanda = @id_operacao_comanda";
                        sqLiteConnector.LimparParametros();
                        sqLiteConnector.ComandoAdicionarParametro("@id_operacao_comanda", itemOperacaoComanda.OperacaoComanda.IdOperacaoComanda);
                        string quantidadeItens = sqLiteConnector.ExecutarComando(sql, CommandType.Text);
                        // If the count cannot be parsed, the sequence falls back to 1.
                        itemOperacaoComanda.Sequencia = (int.TryParse(quantidadeItens, out int quantidade) ? quantidade : 0) + 1;

                        // Não inserir id_item_operacao_comanda (AUTOINCREMENT). Usar last_insert_rowid().
                        sql = @"
                            INSERT INTO item_operacao_comanda (
                                id_operacao_comanda, id_produto, id_operador, sequencia,
                                quantidade, preco_venda, valor_total, cancelado, id_terminal, produto)
                            VALUES (
                                @id_operacao_comanda, @id_produto, @id_operador, @sequencia,
                                @quantidade, @preco_venda, @valor_total, 0, @id_terminal, @produto);
                            SELECT last_insert_rowid();";

                        sqLiteConnector.LimparParametros();
                        sqLiteConnector.ComandoAdicionarParametro("@id_operacao_comanda", itemOperacaoComanda.OperacaoComanda.IdOperacaoComanda);
                        sqLiteConnector.ComandoAdicionarParametro("@id_produto", itemOperacaoComanda.Produto.IdProduto);
                        sqLiteConnector.ComandoAdicionarParametro("@id_operador", itemOperacaoComanda.Operador.IdOperador);
                        sqLiteConnector.ComandoAdicionarParametro("@sequencia", itemOperacaoComanda.Sequencia);
                        sqLiteConnector.ComandoAdicionarParametro("@quantidade", itemOperacaoComanda.Quantidade);
                        sqLiteConnector.ComandoAdicionarParametro("@preco_venda", itemOperacaoComanda.Produto.PrecoVenda);
                        sqLiteConnector.ComandoAdicionarParametro("@valor_total", itemOperacaoComanda.ValorTotal);
                        sqLiteConnector.ComandoAdicionarParametro("@id_terminal", itemOperacaoComanda.Terminal.IdTerminal);
                        sqLiteConnector.ComandoAdicionarParametro("@produto", itemOperacaoComanda.Produto.NomeProduto);

                        var valorRetorno = sqLiteConnector.ExecutarComando(sql, CommandType.Text);
                        // The generated id is stored back on the caller's model; text that cannot
                        // be parsed leaves it as 0.
                        itemOperacaoComanda.IdItemOperacaoComanda = int.TryParse(valorRetorno, out int valor) ? valor : 0;
                        retorno = $"ins_ok|{itemOperacaoComanda.IdItemOperacaoComanda}";
                    }
                    else
                    {
                        // 🔹 Atualiza item cancelado
                        sql = @"
                            UPDATE item_operacao_comanda
                            SET cancelado = @cancelado
                            WHERE id_operacao_comanda = @id_operacao_comanda AND id_item_comanda = @id_item_comanda;";

                        sqLiteConnector.LimparParametros();
                        sqLiteConnector.ComandoAdicionarParametro("@cancelado", itemOperacaoComanda.Cancelado);
                        sqLiteConnector.ComandoAdicionarParametro("@id_operacao_comanda", itemOperacaoComanda.OperacaoComanda.IdOperacaoComanda);
                        sqLiteConnector.ComandoAdicionarParametro("@id_item_comanda", itemOperacaoComanda.IdItemOperacaoComanda);

                        sqLiteConnector.ExecutarComando(sql, CommandType.Text);
                        retorno = $"upd_ok|{itemOperacaoComanda.IdItemOperacaoComanda}";
                    }

                    // 🔹 Atualiza valor total e quantidade de itens válidos
                    var sqlAtualizaComanda = @"
                        UPDATE operacao_comanda 
                        SET 
                            valor_total_operacao = (
                                SELECT IFNULL(SUM(valor_total), 0)
                                FROM item_operacao_comanda
                                WHERE id_operacao_comanda = @id_operacao_comanda AND cancelado = 0
                            ),
                            quantidade_item = (
                                SELECT COUNT(*)
                                FROM item_operacao_comanda
                                WHERE id_operacao_comanda = @id_operacao_comanda AND cancelado = 0
                            )
                        WHERE id_operacao_comanda = @id_operacao_comanda;";

                    sqLiteConnector.LimparParametros();
                    sqLiteConnector.ComandoAdicionarParametro("@id_operacao_comanda", itemOperacaoComanda.OperacaoComanda.IdOperacaoComanda);

                    sqLiteConnector.ExecutarComando(sqlAtualizaComanda, CommandType.Text);

                    // The item change and the recomputed totals are committed together, so one is
                    // never saved without the other.
                    sqLiteConnector.CommitTran();

                }
                catch (Exception e)
                {
                    // A rollback here discards both the item write and the totals update.
                    sqLiteConnector.RollbackTran();
                    retorno = e.Message;
                }
            }
            catch (Exception ex)
            {
                retorno = ex.Message;
            }
            return retorno;
        }

        /// <summary>
        /// The model's fields act as filters, and 0 or a negative value switches a filter off.
        /// </summary>
        public List<OperacaoComandaModel> OperacaoComandaGetLista(OperacaoComandaModel operacaoComanda)
        {
            var listaOperacaoComanda = new List<OperacaoComandaModel>();

            // IdComanda 0, IdOperacaoComanda 0 and Situacao -1 list every session. IdComanda 0,
            // IdOperacaoComanda 0 and Situacao 1 list every open session. Because all the joins
            // are inner joins, a session appears only when its comanda, both operators and its
            // terminal rows exist.
            string sql = @"
        SELECT 
            t1.id_operacao_comanda,
            t1.id_comanda,
            t2.numero_comanda,
            t2.descricao_comanda AS descricao_comanda,
            t1.situacao,
            t1.quantidade_item,
            t1.id_operador_abertura,
            t3.nome_operador,
            t1.valor_total_operacao,
            t1.id_terminal,
            t4.endereco_ip,
            t4.descricao AS descricao_terminal,
            t1.data_hora_abertura,
            t1.data_hora_ultima_alteracao,
            t1.id_operador_ultima_alteracao,
            t5.nome_operador AS nome_operador_ultima_alteracao,
            t1.data_hora_fechamento
        FROM 
            operacao_comanda t1
        INNER JOIN
            comanda t2 ON t1.id_comanda = t2.id_comanda
        INNER JOIN
            operador_comanda t3 ON t1.id_operador_abertura = t3.id_operador
        INNER JOIN 
            terminal t4 ON t4.id_terminal = t1.id_terminal
        INNER JOIN
            operador_comanda t5 ON t5.id_operador = t1.id_operador_ultima_alteracao
        WHERE 
            (@id_comanda = 0 OR t1.id_comanda = @id_comanda) AND
            (@id_operacao_comanda = 0 OR t1.id_operacao_comanda = @id_operacao_comanda) AND
            (@situacao < 0 OR t1.situacao = @situacao)
        ORDER BY 
            t2.numero_comanda;";

            try
            {
                sqLiteConnector.LimparParametros();
                sqLiteConnector.ComandoAdicionarParametro("@id_operacao_comanda", operacaoComanda.IdOperacaoComanda);
                sqLiteConnector.ComandoAdicionarParametro("@id_comanda", operacaoComanda.Comanda.IdComanda);
                sqLiteConnector.ComandoAdicionarParametro("@situacao", operacaoComanda.Situacao);

                sqLiteConnector.OpenSqlConnection();
                DataTable dt = sqLiteConnector.ExecutarConsulta(sql, CommandType.Text);
                // The connection is closed before mapping because the rows are already in the
                // DataTable. A mapping error still reaches the catch below, which closes again and
                // rethrows.
                sqLiteConnector.CloseSqlConnection();

                foreach (DataRow row in dt.Rows)
                {
                    listaOperacaoComanda.Add(new OperacaoComandaModel
                    {
                        IdOperacaoComanda = Convert.ToInt32(row["id_operacao_comanda"]),
                        Comanda = new ComandaModel
                        {
                            IdComanda = Convert.ToInt32(row["id_comanda"]),
                            NumeroComanda = row["numero_comanda"].ToString(),
                            DescricaoComanda = row["descricao_comanda"].ToString()
                        },
                        Situacao = Convert.ToInt32(row["situacao"]),
                        QuantidadeItem = Convert.ToInt32(row["quantidade_item"]),
                        OperadorAbertura = new OperadorModel
                        {
                            IdOperador = Convert.ToInt32(row["id_operador_abertura"]),
                            NomeOperador = row["nome_operador"].ToString()
                        },
                        ValorTotal = Convert.ToDecimal(row["valor_total_operacao"]),
                        Terminal = new TerminalModel
                        {
                            IdTerminal = Convert.ToInt32(row["id_terminal"]),
                            EnderecoIp = row["endereco_ip"].ToString(),
                            Descricao = row["descricao_terminal"].ToString()
                        },
                        DataHoraAbertura = Convert.ToDateTime(row["data_hora_abertura"]),
                        DataHoraUltimaAlteracao = Convert.ToDateTime(row["data_hora_ultima_alteracao"]),
                        OperadorUltimaAlteracao = new OperadorModel
                        {
                            IdOperador = Convert.ToInt32(row["id_operador_ultima_alteracao"])
                        },
                        DataHoraFechamento = Convert.ToDateTime(row["data_hora_fechamento"] == DBNull.Value ? null : row["data_hora_fechamento"])
                    });
                }


            }
            catch (Exception)
            {
                sqLiteConnector.CloseSqlConnection();
                throw;
            }

            return listaOperacaoComanda;

        }

        /// <summary>
        /// Returns every item of the session in sequence order, cancelled ones included. An item is
        /// listed only if its operator and terminal rows exist, because both joins are inner joins.
        /// </summary>
        public List<ItemOperacaoComandaModel> ItemOperacaoComandaGetLista(OperacaoComandaModel operacaoComanda)
        {
            var listaItemComanda = new List<ItemOperacaoComandaModel>();

            string sql = @"
        SELECT 
            t1.id_item_comanda, 
            t1.id_operacao_comanda,
            t1.id_produto,
            t1.id_operador,
            t2.nome_operador,
            t1.sequencia,
            t1.quantidade,
            t1.preco_venda,
            t1.valor_total,
            t1.cancelado,
            t1.id_terminal, 
            t3.descricao,
            t1.produto
        FROM 
            item_operacao_comanda t1
        INNER JOIN 
            operador_comanda t2 ON t1.id_operador = t2.id_operador
        INNER JOIN
            terminal t3 ON t3.id_terminal = t1.id_terminal
        WHERE
            t1.id_operacao_comanda = @id_operacao_comanda
        ORDER BY
            t1.sequencia;
    ";

            try
            {
                sqLiteConnector.LimparParametros();
                sqLiteConnector.ComandoAdicionarParametro("@id_operacao_comanda", operacaoComanda.IdOperacaoComanda);

                sqLiteConnector.OpenSqlConnection();
                DataTable dt = sqLiteConnector.ExecutarConsulta(sql, CommandType.Text);

                foreach (DataRow row in dt.Rows)
                {
                    // Each item's OperacaoComanda points to the model passed in, so all items
                    // share that one object.
                    var itemComanda = new ItemOperacaoComandaModel
                    {
                        IdItemOperacaoComanda = Convert.ToInt32(row["id_item_comanda"]),
                        OperacaoComanda = operacaoComanda,
                        Produto = new ProdutoModel
                        {
                            IdProduto = Convert.ToInt32(row["id_produto"]),
                            NomeProduto = row["produto"].ToString(),
                            PrecoVenda = Convert.ToDecimal(row["preco_venda"])
                        },
                        Operador = new OperadorModel
                        {
                            IdOperador = Convert.ToInt32(row["id_operador"]),
                            NomeOperador = row["nome_operador"].ToString()
                        },
                        Sequencia = Convert.ToInt32(row["sequencia"]),
                        Quantidade = Convert.ToDecimal(row["quantidade"]),
                        ValorTotal = Convert.ToDecimal(row["valor_total"]),
                        Cancelado = Convert.ToInt32(row["cancelado"]),
                        Terminal = new TerminalModel
                        {
                            IdTerminal = Convert.ToInt32(row["id_terminal"]),
                            Descricao = row["descricao"].ToString()
                        },
                        SituacaoLabel = Convert.ToInt32(row["cancelado"]) == 0 ? "Ativo" : "Cancelado"
                    };

                    listaItemComanda.Add(itemComanda);
                }

                sqLiteConnector.CloseSqlConnection();
            }
            catch (Exception)
            {
                sqLiteConnector.CloseSqlConnection();
                throw;
            }

            return listaItemComanda;
        }

        /// <summary>
        /// Returns an empty string on success and "Erro ao limpar comanda: &lt;message&gt;" on
        /// failure, after rolling back and closing.
        /// </summary>
        public string LimparComanda(OperacaoComandaModel operacaoComanda)
        {
            string mensagemRetorno = string.Empty;

            try
            {
                // The parameter named @id_comanda carries the session id, and the statement
                // removes only the matching operacao_comanda row.
                string sql = "DELETE FROM operacao_comanda WHERE id_operacao_comanda = @id_comanda";

                sqLiteConnector.LimparParametros();
                sqLiteConnector.ComandoAdicionarParametro("@id_comanda", operacaoComanda.IdOperacaoComanda);

                sqLiteConnector.OpenSqlConnection();
                sqLiteConnector.BeginTran();

                sqLiteConnector.ExecutarComando(sql, CommandType.Text);

                sqLiteConnector.CommitTran();
                sqLiteConnector.CloseSqlConnection();
            }
            catch (Exception e)
            {
                sqLiteConnector.RollbackTran();
                sqLiteConnector.CloseSqlConnection();
                mensagemRetorno = $"Erro ao limpar comanda: {e.Message}";
            }

            return mensagemRetorno;
        }
    }
}
