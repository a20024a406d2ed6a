/*
 * Describes a microterminal: its registration fields, a Conectado flag, and the TcpClient used to
 * reach it. The main window swaps in the accepted connection when the terminal connects.
 */
using System.Net.Sockets;

namespace Dravavan.TerminalConsultaServer.Model
{
    public class TerminalModel
    {
        public int IdTerminal { get; set; }
        public int Ativo { get; set; }// 0- inativo 1- ativo
        public int AutenticaSenha { get; set; }// 0- nao autentica  1- autentica
        public string EnderecoIp { get; set; }
        public string Descricao { get; set; }

        public int Conectado { get; set; }

        public TcpClient Conexao { get; set; }

        public TerminalModel()
        {
            IdTerminal = 0;
            Ativo = 0;
            AutenticaSenha = 0;
            EnderecoIp = string.Empty;
            Descricao = string.Empty;
            Conectado = 0;
            // Starts as an unconnected client; the listener replaces it with the accepted socket.
            Conexao = new TcpClient();
        }
    }
}
