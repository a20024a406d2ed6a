using Dravavan.TerminalConsultaServer.Dao;
using Dravavan.TerminalConsultaServer.Model;
using System.Linq;
using Xunit;

namespace Dravavan.TerminalConsultaServer.Tests
{
    /// <summary>
    /// The COMANDAS, OPERADORES and TERMINAIS screens, through the DAOs as their save, search and
    /// inactivate handlers call them.
    /// </summary>
    public class CadastrosTests : BancoDeTeste
    {
        [Fact]
        public void Comandas_SalvarRecusarNumeroRepetidoEditarEInativar()
        {
            var dao = new ComandaDao();
            string inserida = dao.ComandaManter(new ComandaModel { NumeroComanda = "7", DescricaoComanda = "MESA 7", Ativo = 1 });
            Assert.StartsWith("ins_ok|", inserida);
            // A repeated number is refused with a message that has no '|', so Id cannot read it.
            Assert.Equal("NUMERO DE COMANDA JÁ ESTÁ SENDO UTILIZADO",
                dao.ComandaManter(new ComandaModel { NumeroComanda = "7", DescricaoComanda = "OUTRA", Ativo = 1 }));

            var comanda = new ComandaModel { IdComanda = Id(inserida), NumeroComanda = "7", DescricaoComanda = "MESA 7 VARANDA", Ativo = 1 };
            // Saving again with its own id and the same number is an update, not a repeat.
            Assert.Equal("upd_ok|" + comanda.IdComanda, dao.ComandaManter(comanda));

            comanda.Ativo = 0;
            Assert.StartsWith("upd_ok|", dao.ComandaManter(comanda));
            // An empty filter still lists the inactive tab. The refused duplicate added no row.
            ComandaModel lida = Assert.Single(dao.ComandaGetLista(new ComandaModel()));
            Assert.Equal("MESA 7 VARANDA", lida.DescricaoComanda);
            Assert.Equal(0, lida.Ativo);
        }

        [Fact]
        public void Operadores_SalvarPesquisarPorNomeEPorCodigoEInativar()
        {
            var dao = new OperadorDao();
            dao.OperadorManter(new OperadorModel { NomeOperador = "ANA PAULA", Senha = "11", Ativo = 1 });
            int id = Id(dao.OperadorManter(new OperadorModel { NomeOperador = "JOAO", Senha = "22", Ativo = 1 }));

            // The name search matches part of a name: "PAULA" finds "ANA PAULA" and not "JOAO".
            Assert.Equal("ANA PAULA", Assert.Single(dao.OperadorGetLista(new OperadorModel { NomeOperador = "PAULA" })).NomeOperador);
            // A search by code puts the id both in NomeOperador and in IdOperador.
            Assert.Equal("JOAO", Assert.Single(dao.OperadorGetLista(new OperadorModel { NomeOperador = id.ToString(), IdOperador = id })).NomeOperador);

            OperadorModel joao = dao.OperadorGetLista(new OperadorModel { IdOperador = id }).Single();
            joao.Ativo = 0;
            Assert.Equal("upd_ok|" + id, dao.OperadorManter(joao));
            Assert.Equal(0, dao.OperadorGetLista(new OperadorModel { IdOperador = id }).Single().Ativo);
        }

        [Fact]
        public void Terminais_SalvarRecusarIpRepetidoEditarEPesquisar()
        {
            var dao = new TerminalDao();
            string inserido = dao.TerminalManter(new TerminalModel { Descricao = "BALCAO", EnderecoIp = "10.0.0.31", Ativo = 1 });
            Assert.StartsWith("ins_ok|", inserido);
            dao.TerminalManter(new TerminalModel { Descricao = "CHURRASQUEIRA", EnderecoIp = "10.0.0.32", Ativo = 1 });
            // A repeated IP is refused with an "erro|" reply, unlike the tab's plain message.
            Assert.StartsWith("erro|", dao.TerminalManter(new TerminalModel { Descricao = "OUTRO", EnderecoIp = "10.0.0.31", Ativo = 1 }));

            var terminal = new TerminalModel { IdTerminal = Id(inserido), Descricao = "BALCAO 1", EnderecoIp = "10.0.0.31", Ativo = 1, AutenticaSenha = 1 };
            Assert.Equal("upd_ok|" + terminal.IdTerminal, dao.TerminalManter(terminal));

            // "BALC" matches only the first terminal, and the update's AutenticaSenha of 1 was
            // stored.
            TerminalModel achado = Assert.Single(dao.TerminalGetLista(new TerminalModel { Descricao = "BALC" }));
            Assert.Equal("10.0.0.31", achado.EnderecoIp);
            Assert.Equal(1, achado.AutenticaSenha);
        }
    }
}
