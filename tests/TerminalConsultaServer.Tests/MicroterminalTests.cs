using Dravavan.TerminalConsultaServer.Bus;
using Dravavan.TerminalConsultaServer.Dao;
using Dravavan.TerminalConsultaServer.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Dravavan.TerminalConsultaServer.Tests
{
    /// <summary>
    /// What a terminal does, through the DAOs as ViewPrincipal and RotinasMicroterminal call them.
    /// </summary>
    public class MicroterminalTests : BancoDeTeste
    {
        [Fact]
        public void ComandosDoTerminal_SaoSequenciasVt100()
        {
            var cmd = new FuncoesMicroterminal();

            // ESC[2J clears the screen and ESC[H moves the cursor home.
            Assert.Equal("\x1B[2J\x1B[H", cmd.ApagaTela());
            // Row and column are padded to two digits: (2, 1) gives "02;01".
            Assert.Equal("\x1B[02;01H", cmd.PosicionaCursorLLCC(2, 1));
            // ESC[5i and ESC[4i turn the terminal's pass-through port on and off, so the byte
            // between goes to the scale and not to the screen.
            Assert.Equal("\x1B[5i\x05\x1B[4i", cmd.EnviaComandoBalanca());
        }

        [Fact]
        public void ConexaoAceita_PeloIpExatoDoTerminalCadastrado()
        {
            new TerminalDao().TerminalManter(Terminal);
            new TerminalDao().TerminalManter(new TerminalModel { Descricao = "CAIXA 2", EnderecoIp = "10.0.0.2", Ativo = 0 });
            Func<string, List<TerminalModel>> cadastrados = ip =>
                new TerminalDao().TerminalGetLista(new TerminalModel { EnderecoIp = ip }).Where(x => x.EnderecoIp == ip).ToList();

            TerminalModel terminal = Assert.Single(cadastrados("10.0.0.21"));
            Assert.Equal(1, terminal.Ativo);
            Assert.Equal(1, terminal.AutenticaSenha);
            // An inactive terminal is still found. Refusing it rests on Ativo alone.
            Assert.Equal(0, Assert.Single(cadastrados("10.0.0.2")).Ativo);
            // An IP that was never registered finds nothing.
            Assert.Empty(cadastrados("10.0.0.1"));
            Assert.Equal("CAIXA 1", new TerminalDao().TerminalGetSingle(new TerminalModel { EnderecoIp = "10.0.0.21" }).Descricao);
        }

        [Fact]
        public void LoginDoOperador_PeloCodigoEDepoisPelaSenha()
        {
            int id = Id(new OperadorDao().OperadorManter(Operador));

            OperadorModel operador = new OperadorDao().OperadorGetLista(new OperadorModel { IdOperador = id }).Single();
            Assert.Equal("MARIA", operador.NomeOperador);

            // With Senha set, the list also filters by password: the right one finds the operator
            // and a wrong one finds none.
            operador.Senha = "1234";
            Assert.Single(new OperadorDao().OperadorGetLista(operador));
            operador.Senha = "4321";
            Assert.Empty(new OperadorDao().OperadorGetLista(operador));
        }

        [Fact]
        public void AbrirComanda_DuasVezesContinuaAMesmaOperacao()
        {
            OperacaoComandaModel aberta = AbrirComanda12(DateTime.Now);
            Assert.Equal("ins_ok|" + aberta.IdOperacaoComanda, aberta.Mensagem);

            OperacaoComandaModel reaberta = Abrir(aberta.Comanda, DateTime.Now);
            // Opening a tab that is already open replies "em_aberto|" with the open session's id
            // and does not start a second one.
            Assert.Equal("em_aberto|" + aberta.IdOperacaoComanda, reaberta.Mensagem);
            Assert.Equal(aberta.IdOperacaoComanda, reaberta.IdOperacaoComanda);
        }

        [Fact]
        public void LancarProdutos_DigitadoEPesado_SomaNoTotalDaComanda()
        {
            CadastrarProduto(1, "7891000100103", "REFRIGERANTE", 7.50M, "UN", 0);
            CadastrarProduto(2, "2000001", "PICANHA", 59.90M, "KG", 1);
            OperacaoComandaModel operacao = AbrirComanda12(DateTime.Now);

            ProdutoModel produto = new ComandaDao().GetProduto("2000001");
            Assert.Equal("PICANHA", produto.NomeProduto);
            Assert.Equal(59.90M, produto.PrecoVenda);
            Assert.Equal("KG", produto.SiglaUnidadeMedida);
            Assert.Equal(1, produto.ProdutoBalanca);
            // Assert.Throws needs exactly Exception, not a subclass, for an unknown code.
            Assert.Throws<Exception>(() => new ComandaDao().GetProduto("999"));

            ItemOperacaoComandaModel digitado = Lancar(operacao, "7891000100103", 2, out string resultadoDigitado);
            // The weighed quantity keeps three decimals: 0.350 × 59.90 = 20.965.
            ItemOperacaoComandaModel pesado = Lancar(operacao, "2000001", 0.350M, out string resultadoPesado);
            Assert.Equal("ins_ok|" + digitado.IdItemOperacaoComanda, resultadoDigitado);
            Assert.Equal("ins_ok|" + pesado.IdItemOperacaoComanda, resultadoPesado);
            Assert.Equal(new[] { 1, 2 }, new[] { digitado.Sequencia, pesado.Sequencia });

            // Enter on an empty product code reads the total back as state 6 does.
            OperacaoComandaModel total = new OperacaoComandaDao().OperacaoComandaGetLista(operacao).FirstOrDefault();
            // 2 × 7.50 + 0.350 × 59.90 = 15.00 + 20.965 = 35.965, with no rounding.
            Assert.Equal(15.00M + 20.965M, total.ValorTotal);
            Assert.Equal(2, total.QuantidadeItem);
        }

        [Fact]
        public void CancelarItem_SoOItemEscolhidoSaiDoTotal()
        {
            CadastrarProduto(1, "101", "CERVEJA", 12.00M, "UN", 0);
            OperacaoComandaModel operacao = AbrirComanda12(DateTime.Now);
            Lancar(operacao, "101", 1, out _);
            ItemOperacaoComandaModel segundo = Lancar(operacao, "101", 2, out _);

            // Cancelling is an update with Cancelado 1. The total then keeps only the first item:
            // 12.00 over one line.
            segundo.Cancelado = 1;
            Assert.Equal("upd_ok|" + segundo.IdItemOperacaoComanda, new OperacaoComandaDao().ItemOperacaoComandaManter(segundo));

            OperacaoComandaModel total = new OperacaoComandaDao().OperacaoComandaGetLista(operacao).Single();
            Assert.Equal(12.00M, total.ValorTotal);
            Assert.Equal(1, total.QuantidadeItem);
        }
    }
}
