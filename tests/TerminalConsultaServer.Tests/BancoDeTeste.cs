using Dravavan.TerminalConsultaServer.Dao;
using Dravavan.TerminalConsultaServer.Model;
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Xunit;

// Every test works on the one database file copied to the output, so none runs in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dravavan.TerminalConsultaServer.Tests
{
    /// <summary>
    /// Empties the shipped database before each test and sets up what the terminal needs: a
    /// terminal, an operator, a tab and products put in the way the product system would.
    /// </summary>
    public abstract class BancoDeTeste
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts on these tables emptied
        /// and rows left by one test never reach the next.
        /// </summary>
        protected BancoDeTeste()
        {
            Executar(@"DELETE FROM comanda; DELETE FROM operador_comanda; DELETE FROM terminal;
                       DELETE FROM operacao_comanda; DELETE FROM item_operacao_comanda;
                       DELETE FROM produto; DELETE FROM produto_ean; DELETE FROM unidade_medida;");
        }

        protected static void Executar(string sql, params object[] valores)
        {
            // The database file copied next to the test assembly, which every test shares.
            string banco = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "database", "comanda.db");
            using (var conexao = new SQLiteConnection($"Data Source={banco};Version=3;"))
            using (var comando = new SQLiteCommand(sql, conexao))
            {
                for (int i = 0; i < valores.Length; i++)
                    comando.Parameters.AddWithValue("@p" + i, valores[i]);
                conexao.Open();
                comando.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The product's id is also used as its unit's id, so each product gets a unit row of its
        /// own and two products cannot share an id.
        /// </summary>
        protected static void CadastrarProduto(int id, string ean, string nome, decimal preco, string sigla, int balanca)
        {
            Executar("INSERT INTO unidade_medida (id_unidade_medida, sigla) VALUES (@p0, @p1)", id, sigla);
            Executar("INSERT INTO produto (id_produto, descricao_produto, preco_venda, produto_balanca, id_unidade_medida) VALUES (@p0, @p1, @p2, @p3, @p0)",
                id, nome, preco, balanca);
            Executar("INSERT INTO produto_ean (id_produto, ean) VALUES (@p0, @p1)", id, ean);
        }

        /// <summary>
        /// Reads the id from replies shaped like "ins_ok|5", giving 5. A reply without '|' throws
        /// IndexOutOfRangeException, and one with a non-numeric id throws FormatException.
        /// </summary>
        protected static int Id(string retorno)
        {
            return Convert.ToInt32(retorno.Split('|')[1]);
        }

        protected TerminalModel Terminal = new TerminalModel { Descricao = "CAIXA 1", EnderecoIp = "10.0.0.21", Ativo = 1, AutenticaSenha = 1 };
        protected OperadorModel Operador = new OperadorModel { NomeOperador = "MARIA", Senha = "1234", Ativo = 1 };

        /// <summary>
        /// Registers the terminal, the operator and tab 12, then opens the tab from the terminal
        /// as its state 4 does.
        /// </summary>
        protected OperacaoComandaModel AbrirComanda12(DateTime abertura)
        {
            // The ids go back into the shared models, so Abrir and Lancar refer to rows that
            // exist.
            Terminal.IdTerminal = Id(new TerminalDao().TerminalManter(Terminal));
            Operador.IdOperador = Id(new OperadorDao().OperadorManter(Operador));
            new ComandaDao().ComandaManter(new ComandaModel { NumeroComanda = "12", DescricaoComanda = "MESA 12", Ativo = 1 });

            // ComandaManter's reply is not used, so the tab is read back by its number. Trim lets
            // a number stored with spaces still match, and FirstOrDefault gives null if none does.
            ComandaModel comanda = new ComandaDao().ComandaGetLista(new ComandaModel { NumeroComanda = "12" })
                .FirstOrDefault(x => x.NumeroComanda.Trim() == "12");
            return Abrir(comanda, abertura);
        }

        protected OperacaoComandaModel Abrir(ComandaModel comanda, DateTime abertura)
        {
            // Situacao 1 and QuantidadeItem 0 make this a newly opened session. The opening time
            // doubles as the last change.
            return new OperacaoComandaDao().OperacaoComandaManter(new OperacaoComandaModel
            {
                Comanda = comanda,
                OperadorAbertura = Operador,
                Situacao = 1,
                Terminal = Terminal,
                QuantidadeItem = 0,
                DataHoraAbertura = abertura,
                DataHoraUltimaAlteracao = abertura,
                OperadorUltimaAlteracao = Operador
            });
        }

        /// <summary>
        /// Adds an item as states 6 (weighed) and 8 (typed quantity) do.
        /// </summary>
        protected ItemOperacaoComandaModel Lancar(OperacaoComandaModel operacao, string codigo, decimal quantidade, out string resultado)
        {
            // An unknown code throws here, so no item is built.
            ProdutoModel produto = new ComandaDao().GetProduto(codigo);
            // For example, 2 at 7.50 gives 15.00, and 0.350 at 59.90 gives 20.965.
            var item = new ItemOperacaoComandaModel
            {
                Produto = produto,
                OperacaoComanda = operacao,
                Operador = Operador,
                Terminal = Terminal,
                Quantidade = quantidade,
                ValorTotal = quantidade * produto.PrecoVenda
            };
            // The DAO replies "ins_ok|id". The tests then read the item's id and Sequencia from
            // this same object.
            resultado = new OperacaoComandaDao().ItemOperacaoComandaManter(item);
            return item;
        }
    }
}
