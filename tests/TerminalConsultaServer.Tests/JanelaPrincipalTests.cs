using Dravavan.TerminalConsultaServer.Dao;
using Dravavan.TerminalConsultaServer.Model;
using System;
using System.Linq;
using Xunit;

namespace Dravavan.TerminalConsultaServer.Tests
{
    /// <summary>
    /// The main window's list of tab sessions and its actions, through the DAOs as ViewPrincipal
    /// calls them.
    /// </summary>
    public class JanelaPrincipalTests : BancoDeTeste
    {
        /// <summary>
        /// 3 × 12.00 = 36.00 plus 1 × 40.00 = 40.00, which is 76.00 over two items.
        /// </summary>
        private OperacaoComandaModel ComandaComDoisItens(DateTime abertura)
        {
            CadastrarProduto(1, "101", "CERVEJA", 12.00M, "UN", 0);
            CadastrarProduto(2, "102", "PORCAO", 40.00M, "UN", 0);
            OperacaoComandaModel operacao = AbrirComanda12(abertura);
            Lancar(operacao, "101", 3, out _);
            Lancar(operacao, "102", 1, out _);
            return operacao;
        }

        [Fact]
        public void ListaDeComandas_MostraNumeroItensTotalEAbertura()
        {
            var abertura = new DateTime(2026, 3, 14, 19, 30, 5);
            ComandaComDoisItens(abertura);

            OperacaoComandaModel linha = Assert.Single(new OperacaoComandaDao().OperacaoComandaGetLista(new OperacaoComandaModel()));
            Assert.Equal("12", linha.Comanda.NumeroComanda);
            // QuantidadeItem counts item lines (2), not units (4).
            Assert.Equal(2, linha.QuantidadeItem);
            Assert.Equal(76.00M, linha.ValorTotal);
            Assert.Equal(abertura, linha.DataHoraAbertura);
        }

        [Fact]
        public void VisualizarItens_EmSequenciaComProdutoOperadorETerminal()
        {
            OperacaoComandaModel operacao = ComandaComDoisItens(DateTime.Now);

            var itens = new OperacaoComandaDao().ItemOperacaoComandaGetLista(operacao);

            // Sequencia numbers the items from 1 in the order they were added.
            Assert.Equal(new[] { 1, 2 }, itens.Select(x => x.Sequencia));
            Assert.Equal(new[] { "CERVEJA", "PORCAO" }, itens.Select(x => x.Produto.NomeProduto));
            Assert.Equal(36.00M, itens[0].ValorTotal);
            Assert.All(itens, x => Assert.Equal("MARIA", x.Operador.NomeOperador));
            Assert.All(itens, x => Assert.Equal("CAIXA 1", x.Terminal.Descricao));
            Assert.All(itens, x => Assert.Equal("Ativo", x.SituacaoLabel));

            Assert.Equal(new[] { "CERVEJA", "PORCAO" }, new ComandaDao().ComandaGetListaItens(
                new OperacaoComandaModel { IdOperacaoComanda = operacao.IdOperacaoComanda }).ListaItenComanda.Select(x => x.Produto.NomeProduto));
            // An unknown session id gives an empty list, not null.
            Assert.Empty(new ComandaDao().ComandaGetListaItens(new OperacaoComandaModel { IdOperacaoComanda = operacao.IdOperacaoComanda + 1 }).ListaItenComanda);
        }

        [Fact]
        public void LimparComanda_TiraDaListaEANovaAberturaTemOutroId()
        {
            OperacaoComandaModel operacao = ComandaComDoisItens(DateTime.Now);

            // Clearing replies with an empty string, not with the "ok|id" form.
            Assert.Equal(string.Empty, new OperacaoComandaDao().LimparComanda(operacao));
            Assert.Empty(new OperacaoComandaDao().OperacaoComandaGetLista(new OperacaoComandaModel()));

            // The tab opens again as a new session, whose id the cleared one's items never share.
            OperacaoComandaModel nova = Abrir(operacao.Comanda, DateTime.Now);
            Assert.StartsWith("ins_ok", nova.Mensagem);
            // The new session gets a higher id, so the cleared session's items stay apart from it.
            Assert.True(nova.IdOperacaoComanda > operacao.IdOperacaoComanda);
            Assert.Empty(new OperacaoComandaDao().ItemOperacaoComandaGetLista(nova));
        }
    }
}
