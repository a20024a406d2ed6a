/*
 * Holds an operator's id, name, password text and Ativo flag. Property initializers and the
 * constructor both reset every field to zero or empty.
 */
namespace Dravavan.TerminalConsultaServer.Model
{
    public class OperadorModel
    {
        public int IdOperador { get; set; }
        public string NomeOperador { get; set; } = string.Empty;
        public string Senha { get; set; } = string.Empty;
        public int Ativo { get; set; }

        public OperadorModel()
        {
            IdOperador = 0;
            NomeOperador = string.Empty;
            Senha = string.Empty;
            Ativo = 0;
        }
    }
}
