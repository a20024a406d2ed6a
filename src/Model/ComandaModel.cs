/*
 * Holds one comanda record: an id, a description, a number, and the integer flags Ativo and
 * Aberta. The constructor sets every field to zero or an empty string.
 */
namespace Dravavan.TerminalConsultaServer.Model
{
    public class ComandaModel
    {
        public ComandaModel()
        {
            IdComanda = 0;
            DescricaoComanda = string.Empty;
            NumeroComanda = string.Empty;
            Ativo = 0;
            Aberta = 0;
        }

        public int IdComanda { get; set; }
        public string DescricaoComanda { get; set; }
        public string NumeroComanda { get; set; }
        public int Ativo { get; set; }
        public int Aberta { get; set; }
    }
}
