/*
 * Drives a keypad terminal with a two-line text display over one TcpClient, taking an operator
 * through login, choosing a comanda and adding products to it, with weights read from a scale that
 * shares the same connection. IniciarRotinas starts a worker thread whose read loop turns each
 * received chunk into text and hands it to ServerCompareRx, which echoes or masks keys, collects
 * them in dados, and on Enter, ESC, Backspace or a scale reply calls ServerCompareRotina.
 * ServerCompareRotina is a state machine keyed by Rotina: prompt steps draw a prompt and move to
 * the next number, input steps act on dados and jump. The two methods call each other recursively
 * and share rx, dados, Rotina and the current operator, operation and product, and every screen
 * update goes out through ServerSend.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using Dravavan.TerminalConsultaServer.Dao;
using Dravavan.TerminalConsultaServer.Model;
using System.Windows.Controls;

namespace Dravavan.TerminalConsultaServer.Bus
{
    /// <summary>
    /// One instance holds the session state for a single connection; IniciarRotinas binds the
    /// client and terminal settings and must run before anything is read or sent.
    /// </summary>
    public class RotinasMicroterminal
    {
        public Thread MicroThread;
        public Boolean Status = false;
        /// <summary>
        /// Every read and write goes through this client's stream, including the scale query and
        /// reply in ReceberRespostaBalanca, so keys and scale readings arrive on the same
        /// connection.
        /// </summary>
        public TcpClient Microterminal = new TcpClient();
        public int IdTerminal = 0;
        public Window frm;
        public ListBox lstCom;
        /// <summary>
        /// Receive buffer reused by every Read in ServerReceive; a chunk longer than 1024 bytes is
        /// taken over several reads.
        /// </summary>
        public byte[] bytes = new byte[1024];
        /// <summary>
        /// Text of the latest chunk, or of the single key being handled while ServerCompareRx
        /// splits a chunk; steps 2, 4 and 9 test it to tell an Enter or a scale reply from other
        /// calls.
        /// </summary>
        public string rx = string.Empty;
        public string tx = string.Empty;
        public FuncoesMicroterminal cmd = new FuncoesMicroterminal();
        /// <summary>
        /// Current step of the dialog: 0 operator prompt, 1 operator code, 2 password, 3 comanda
        /// prompt, 4 comanda number, 5 product prompt, 6 product code, 7 quantity prompt, 8
        /// quantity, 9 retry-weighing choice; 10 to 21 take no action.
        /// </summary>
        public int Rotina = 0;
        /// <summary>
        /// Operator that passed login; its IdOperador and NomeOperador are redrawn as the first
        /// display line by later steps and Backspace.
        /// </summary>
        public OperadorModel Operador = new OperadorModel();
        private ProdutoModel Produto = new ProdutoModel();
        private ComandaModel Comanda = new ComandaModel();
        private TerminalModel Terminal = new TerminalModel();
        /// <summary>
        /// Record of the open operation as returned by OperacaoComandaManter in step 4; items saved
        /// in steps 6 and 8 are linked to it, and step 6 reads the running total through it.
        /// </summary>
        private OperacaoComandaModel OperacaoComanda = new OperacaoComandaModel();
        public string msg = string.Empty;
        /// <summary>
        /// Characters typed for the current prompt. Prompt steps clear it, and ServerCompareRx
        /// appends each key only after dispatching it, so the key that triggered a step change
        /// lands in the next step's input.
        /// </summary>
        public string dados = string.Empty;
        public string sSql = string.Empty;
        private int IDO = 0;
        private int IDC = 0;
        private int IDP = 0;
        private int ITE = 0;
        private int NumeroComanda = 0;

        /// <summary>
        /// Stores the connection and terminal settings, then starts ServerReceive on a new thread
        /// and returns at once; the whole dialog runs on that thread afterwards.
        /// </summary>
        public void IniciarRotinas(TcpClient rMicroterminal, TerminalModel terminal)
        {
            Microterminal = rMicroterminal;
            Terminal = terminal;
            IdTerminal = terminal.IdTerminal;
            MicroThread = new Thread(new ThreadStart(ServerReceive));
            MicroThread.Start();
        }

        /// <summary>
        /// Runs the whole session. A terminal whose Ativo is 0 gets a notice and is disconnected
        /// without any input being read; otherwise the greeting is shown, step 0 draws the operator
        /// prompt, and each received chunk is fed to ServerCompareRx until the peer closes or a
        /// read fails, after which the client is closed.
        /// </summary>
        private void ServerReceive()
        {
            try
            {
                NetworkStream clientStream = Microterminal.GetStream();
                if (Terminal.Ativo == 0)
                {
                    ServerSend(cmd.ApagaTela());
                    ServerCentralizeSendMsg("ATENCAO TERMINAL");
                    ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                    ServerSend("BLOQUEADO :(");
                    Microterminal.Close();
                }
                else
                {
                    ServerSend(cmd.ApagaTela());
                    ServerCentralizeSendMsg("SERVIDOR ONLINE");
                    ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                    ServerCentralizeSendMsg("SISTEMA ATIVO !");
                    // Keeps the greeting readable for one second before step 0 clears the screen.
                    Thread.Sleep(1000);
                    Rotina = 0;
                    // Step 0 only draws the prompt and sets Rotina to 1; from here the dialog
                    // advances solely through input handled in ServerCompareRx.
                    ServerCompareRotina(Rotina);
                    while (true)
                    {
                        try
                        {
                            // Each Read returns whatever bytes have arrived. Keys are handled one
                            // character at a time, while a scale reply is told apart by its leading
                            // STX in ServerCompareRx.
                            var bytesRead = clientStream.Read(bytes, 0, bytes.Length);
                            // Zero bytes means the terminal closed its connection.
                            if (bytesRead == 0)
                                break;
                            rx = Encoding.ASCII.GetString(bytes, 0, bytesRead);
                            ServerCompareRx(rx);
                        }
                        catch (Exception)
                        {
                            // Any read error, such as the peer resetting the connection, ends the
                            // session the same way as a clean close.
                            break;
                        }
                    }
                    Microterminal.Close();
                }
            }
            catch (Exception erro)
            {
                // Errors raised outside the read loop, for example while sending the greeting, are
                // shown on the server in a message box and end the thread.
                MessageBox.Show(erro.Message);
                return;
            }
        }
        /// <summary>
        /// Encodes text as ASCII, so any character outside it, such as an accented letter in an
        /// exception message, is sent as '?'. Write errors are reported on the server and
        /// swallowed, so the calling step carries on as if the text had been shown.
        /// </summary>
        private void ServerSend(string sTx)
        {
            try
            {
                NetworkStream clientStream = Microterminal.GetStream();
                byte[] outStream = Encoding.ASCII.GetBytes(sTx);
                clientStream.Write(outStream, 0, outStream.Length);
                clientStream.Flush();
            }
            catch (Exception erro)
            {
                MessageBox.Show("Erro de comunicação com o terminal: " + erro.Message);
            }
        }
        /// <summary>
        /// Left-pads text to center it on a 16-character line, cutting longer text first. For
        /// example, "INVALIDO ! :(" has 13 characters, so (16 - 13) / 2 = 1 space is added;
        /// "INFORME A SENHA !" has 17 and is cut to 16 with no padding. Odd gaps round down, so
        /// centering leans left. The padded text is also kept in msg.
        /// </summary>
        public void ServerCentralizeSendMsg(String sMsg)
        {
            if (String.IsNullOrEmpty(sMsg)) sMsg = "";

            if (sMsg.Length > 16)
            {
                sMsg = sMsg.Substring(0, 16);
            }
            int iLength = (16 - sMsg.Length) / 2;
            msg = (new string(' ', iLength) + sMsg);
            ServerSend(msg);
        }
        /// <summary>
        /// Runs the step named by rotina. Prompt steps 0, 3, 5 and 7 clear the input, draw a
        /// prompt, set Rotina to the following input step and return to wait for keys. Input steps
        /// 1, 2, 4, 6, 8 and 9 act on dados, choose the next step and mostly call this method
        /// again, so the next prompt is drawn at once and a full cycle nests calls instead of
        /// looping.
        /// </summary>
        public void ServerCompareRotina(int rotina)
        {
            switch (rotina)
            {
                case 0:
                    rx = "";
                    dados = "";
                    ServerSend(cmd.ApagaTela());
                    ServerSend("OPERADOR: ");
                    ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                    Rotina = 1;
                    break;
                case 1:
                    // Trim drops surrounding whitespace, including a carriage return left in dados
                    // by an earlier Enter; blank input or any other control character sends the
                    // operator back to the prompt.
                    dados = dados?.Trim();
                    if (string.IsNullOrWhiteSpace(dados) || dados.Any(char.IsControl))
                    {
                        Rotina = 0;
                        ServerCompareRotina(Rotina);
                        break;
                    }
                    try
                    {
                        Operador = new OperadorModel
                        {
                            IdOperador = Convert.ToInt32(dados)
                        };
                        // Single() throws unless exactly one operator matches, and text that does
                        // not fit an int throws in Convert.ToInt32; both land in the catch below
                        // as an invalid operator code.
                        OperadorModel sOperador = new OperadorDao().OperadorGetLista(Operador).Single();
                        Operador = sOperador;
                        // rx is cleared before the call at the end of this step, so step 2 sees no
                        // Enter and waits for the password instead of acting on this same
                        // keystroke.
                        rx = "";
                        dados = "";

                        if (Operador.Ativo == 0)
                        {
                            ServerSend(cmd.ApagaTela());
                            ServerSend("OPERADOR");
                            ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                            ServerSend("INATIVO ! :(");
                            Thread.Sleep(1000);
                            Rotina = 0;
                        }
                        else
                        {
                            if (Terminal.AutenticaSenha == 1)
                            {
                                ServerSend(cmd.ApagaTela());
                                ServerSend("SENHA: ");
                                ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                                Rotina = 2;
                            }
                            else
                            {
                                ServerSend(cmd.ApagaTela());
                                ServerSend(Operador.IdOperador + " - " + Operador.NomeOperador);
                                Rotina = 3;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        ServerSend(cmd.ApagaTela());
                        ServerCentralizeSendMsg("CODIGO OPERADOR");
                        ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                        ServerCentralizeSendMsg("INVALIDO ! :(");
                        Thread.Sleep(1000);
                        Rotina = 0;
                    }
                    // Continues to the chosen step: step 0 redraws the login prompt, step 3 draws
                    // the comanda prompt, step 2 waits for input.
                    ServerCompareRotina(Rotina);
                    break;
                case 2:
                    // Acts only on an Enter or a multi-character chunk; any other call leaves the
                    // password being typed. Digits typed here were echoed as '*' by
                    // ServerCompareRx.
                    if (rx == "\r" || rx.Length > 1)
                    {
                        try
                        {
                            dados = dados.Replace("\r", "");
                            // The typed password is set on the operator loaded in step 1 and the
                            // lookup is run again with it; an empty result is reported as invalid
                            // data and login restarts at step 0.
                            Operador.Senha = dados;
                            if (dados == String.Empty)
                            {
                                ServerSend(cmd.ApagaTela());
                                ServerCentralizeSendMsg("INFORME A SENHA !");
                                Thread.Sleep(500);
                                Rotina = 0;
                            }
                            else
                            {
                                OperadorDao dOperador = new OperadorDao();
                                var dadosOperador = dOperador.OperadorGetLista(Operador);
                                if (dadosOperador.Count == 0)
                                {
                                    ServerSend(cmd.ApagaTela());
                                    ServerCentralizeSendMsg("DADOS INVALIDOS");
                                    ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                                    ServerCentralizeSendMsg("DIGITE NOVAMENTE");
                                    Rotina = 0;
                                }
                                else
                                {
                                    Operador = dadosOperador.First();
                                    ServerSend(cmd.ApagaTela());
                                    ServerSend(Operador.IdOperador + " - " + Operador.NomeOperador);
                                    Rotina = 3;
                                }
                            }
                        }
                        catch (Exception)
                        {
                            ServerSend(cmd.ApagaTela());
                            ServerCentralizeSendMsg("DADOS INVALIDOS !");
                            ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                            ServerCentralizeSendMsg("DIGITE NOVAMENTE.");
                            Thread.Sleep(1000);
                            Rotina = 0;
                        }
                        // Pauses after every outcome, so a failure message stays up at least 500
                        // ms beyond any earlier pause.
                        Thread.Sleep(500);
                        ServerCompareRotina(Rotina);
                    }
                    break;
                case 3:
                    rx = "";
                    dados = "";
                    ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                    ServerSend("COMANDA: ");
                    Rotina = 4;
                    break;
                case 4:
                    // Runs on Enter or a multi-character chunk. When dados is whitespace only or
                    // exactly "0", the screen is cleared and the dialog returns to step 0;
                    // anything else must parse as an int before the lookup.
                    if (rx == "\r" || rx.Length > 1)
                    {
                        dados.Replace("\r", "");
                        if (!string.IsNullOrWhiteSpace(dados) && dados != "0")
                        {
                            // NumeroComanda only records the parsed value; the lookup below
                            // matches the text in dados against each record's trimmed
                            // NumeroComanda.
                            if (!int.TryParse(dados, out NumeroComanda))
                            {
                                ServerSend(cmd.ApagaTela());
                                ServerCentralizeSendMsg("COMANDA INVALIDA");
                                Thread.Sleep(1500);
                                ServerSend(cmd.ApagaTela());
                                ServerSend(Operador.IdOperador + " - " + Operador.NomeOperador);
                                Rotina = 3; // Voltar para digitar novamente
                                ServerCompareRotina(Rotina);
                                break;
                            }
                            try
                            {
                                ComandaDao dComanda = new ComandaDao();
                                ComandaModel sComanda = dComanda.ComandaGetLista(new ComandaModel { NumeroComanda = dados })
                                                              .FirstOrDefault(x => x.NumeroComanda.Trim() == dados);
                                // A missing or inactive comanda is raised as an exception so the
                                // catch below shows its message, upper-cased and cut to 16
                                // characters by ServerCentralizeSendMsg, before returning to step
                                // 3.
                                if (sComanda == null) throw new Exception("COMANDA INVALIDA");
                                if (sComanda.Ativo == 0) throw new Exception("COMANDA INATIVA");

                                // Opens an operation with Situacao 1 and zero items; the object
                                // returned by OperacaoComandaManter replaces the one built here,
                                // and later item saves and the total lookup use that returned
                                // object.
                                OperacaoComanda = new OperacaoComandaModel
                                {
                                    Comanda = sComanda,
                                    OperadorAbertura = Operador,
                                    Situacao = 1,
                                    Terminal = Terminal,
                                    QuantidadeItem = 0,
                                    DataHoraAbertura = DateTime.Now,
                                    DataHoraUltimaAlteracao = DateTime.Now,
                                    OperadorUltimaAlteracao = Operador
                                };
                                OperacaoComandaDao dOperacao = new OperacaoComandaDao();
                                OperacaoComanda = dOperacao.OperacaoComandaManter(OperacaoComanda);
                                ServerSend(cmd.ApagaTela());
                                ServerSend(sComanda.DescricaoComanda);
                                Rotina = 5;
                            }
                            catch (Exception erro)
                            {
                                ServerSend(cmd.ApagaTela());
                                ServerCentralizeSendMsg(erro.Message.ToUpper());
                                ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                                ServerCentralizeSendMsg("TENTE NOVAMENTE");
                                Thread.Sleep(1000);
                                ServerSend(cmd.ApagaTela());
                                ServerSend(Operador.IdOperador + " - " + Operador.NomeOperador);
                                Rotina = 3;
                            }
                        }
                        else
                        {
                            ServerSend(cmd.ApagaTela());
                            Rotina = 0;
                        }
                    }
                    // Continues to step 5 (product prompt), step 3 (comanda prompt again) or step
                    // 0 (login).
                    ServerCompareRotina(Rotina);
                    break;
                case 5:
                    rx = "";
                    dados = "";
                    ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                    ServerSend("PRODUTO: "); // Aguardando informações do produto
                    Rotina = 6;
                    break;
                case 6:
                    // Control characters are removed rather than rejected because dados can hold
                    // carriage returns appended after earlier Enter keys. For example, after a
                    // retry chosen in step 9, dados holds the product code followed by "\r";
                    // stripping gives the code back, so the same product is weighed again.
                    dados = new string(dados.Where(c => !char.IsControl(c)).ToArray()).Trim();
                    // An Enter with no product code ends item entry: the saved operation is read
                    // back for its ValorTotal, shown as "TOTAL R$" with two decimals, and the
                    // dialog restarts at the operator prompt.
                    if (string.IsNullOrEmpty(dados))
                    {
                        OperacaoComandaModel TotalOperacaoComanda = new OperacaoComandaDao()
                            .OperacaoComandaGetLista(OperacaoComanda)
                            .FirstOrDefault();

                        ServerSend(cmd.ApagaTela());
                        ServerSend(OperacaoComanda.Comanda.DescricaoComanda);
                        ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                        ServerSend(string.Format("TOTAL R$ {0}", TotalOperacaoComanda.ValorTotal.ToString("N2")));
                        Thread.Sleep(1000);
                        ServerSend(cmd.ApagaTela());
                        ServerCompareRotina(0);
                        break;
                    }
                    try
                    {
                        ComandaDao dComanda = new ComandaDao();
                        Produto = dComanda.GetProduto(dados);
                        // A null product is turned into an exception, so it and any other error in
                        // this block end in the outer catch, which shows "PRODUTO NAO ENCONTRADO"
                        // over two lines and returns to the product prompt.
                        if (Produto == null) throw new Exception("PRODUTO NAO ENCONTRADO");
                        ServerSend(cmd.ApagaTela());
                        ServerSend(Produto.IdProduto + " - " + Produto.NomeProduto);
                        // Products with ProdutoBalanca equal to 1 are weighed instead of asking
                        // for a quantity; all others go to step 7.
                        if (Produto.ProdutoBalanca == 1)
                        {
                            ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                            ServerSend("PESANDO...");
                            Thread.Sleep(300);
                            // The scale query is sent and its reply read here, on the same thread
                            // as the read loop, which is waiting for this call to return; a reply
                            // arriving after ReceberRespostaBalanca gives up is picked up by
                            // ServerReceive instead.
                            ServerSend(cmd.EnviaComandoBalanca());
                            Thread.Sleep(300);
                            string respostaBruta = ReceberRespostaBalanca();
                            // TratarPeso gives 0 for a timeout or any non-digit reply, so such
                            // replies fail the check below. The decimal is turned to text and
                            // parsed back, both with the current culture.
                            string peso = TratarPeso(respostaBruta).ToString();
                            if (!decimal.TryParse(peso, out decimal pesoDecimal) || pesoDecimal <= 0)
                            {
                                ServerSend(cmd.ApagaTela());
                                ServerSend("ERRO NA PESAGEM");
                                Thread.Sleep(1000);
                                ServerSend(cmd.ApagaTela());
                                ServerSend("TENTAR NOVAMENTE");
                                ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                                ServerSend("???");
                                Thread.Sleep(1000);
                                ServerSend(cmd.ApagaTela());
                                ServerSend("SIM = ENTER");
                                ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                                ServerSend("NAO = 0");
                                Rotina = 9;
                                // break leaves Rotina at 9 without drawing another prompt; the
                                // next key reaches step 9 through ServerCompareRx, Enter to weigh
                                // again or 0 to type a quantity.
                                break;
                            }
                            else
                            {
                                try
                                {
                                    // The weight is used as the quantity, so a reading of 0.35 at
                                    // a PrecoVenda of 20.00 gives ValorTotal 7.00.
                                    ItemOperacaoComandaModel item = new ItemOperacaoComandaModel
                                    {
                                        Produto = Produto,
                                        OperacaoComanda = OperacaoComanda,
                                        Operador = Operador,
                                        Terminal = Terminal,
                                        Quantidade = pesoDecimal,
                                        ValorTotal = pesoDecimal * Produto.PrecoVenda
                                    };
                                    OperacaoComandaDao dItem = new OperacaoComandaDao();
                                    // ItemOperacaoComandaManter returns pipe-separated text; only
                                    // its first field is checked, and "ins_ok" there is the single
                                    // value taken as success.
                                    string[] resultado = dItem.ItemOperacaoComandaManter(item).Split('|');
                                    if (resultado[0] == "ins_ok")
                                    {
                                        ServerSend(cmd.ApagaTela());
                                        ServerSend("PRODUTO LANCADO");
                                        ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                                        // C2 formats with the current culture's currency symbol
                                        // and two decimals.
                                        ServerSend("TOTAL " + item.ValorTotal.ToString("C2"));
                                        Thread.Sleep(1000);
                                        ServerSend(cmd.ApagaTela());
                                        ServerSend(Comanda.DescricaoComanda);
                                    }
                                    else
                                    {
                                        ServerSend(cmd.ApagaTela());
                                        ServerSend("ERRO AO LANCAR");
                                        ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                                        ServerSend("PRODUTO ! :(");
                                        Thread.Sleep(1000);
                                        ServerSend(cmd.ApagaTela());
                                        ServerSend(Comanda.DescricaoComanda);
                                    }
                                }
                                catch
                                {
                                    ServerSend(cmd.ApagaTela());
                                    ServerSend("ERRO AO LANCAR");
                                    ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                                    ServerSend("PRODUTO ! :(");
                                    Thread.Sleep(1000);
                                    ServerSend(cmd.ApagaTela());
                                    ServerSend(Comanda.DescricaoComanda);
                                }
                                // Whatever the save result, the screen returns to the comanda
                                // description and the product prompt for the next item.
                                Rotina = 5;
                                ServerSend(cmd.ApagaTela());
                                ServerSend(OperacaoComanda.Comanda.DescricaoComanda);
                                ServerCompareRotina(Rotina);
                                break;
                            }
                        }
                        else
                        {
                            Rotina = 7;
                            ServerCompareRotina(Rotina);
                        }
                    }
                    catch
                    {
                        ServerSend(cmd.ApagaTela());
                        ServerSend("PRODUTO NAO");
                        ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                        ServerSend("ENCONTRADO!");
                        Thread.Sleep(1000);
                        ServerSend(cmd.ApagaTela());
                        ServerSend(OperacaoComanda.Comanda.DescricaoComanda);
                        Rotina = 5;
                        ServerCompareRotina(Rotina);
                    }
                    break;
                case 7:
                    rx = "";
                    dados = "";
                    // Draws the quantity prompt under the product line left by the previous step.
                    ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                    ServerSend("QUANT: ");
                    Rotina = 8;
                    break;
                case 8:
                    try
                    {
                        // Reached on Enter or a scale chunk with the typed quantity in dados.
                        // Empty input goes back to the product prompt; a lone "0" shows
                        // "QUANTIDADE ???" and asks again.
                        if (dados == String.Empty || dados == "0")
                        {
                            if (string.IsNullOrEmpty(dados))
                            {
                                Rotina = 5;
                                ServerSend(cmd.ApagaTela());
                                ServerSend(OperacaoComanda.Comanda.DescricaoComanda);
                                ServerCompareRotina(Rotina);
                                break;
                            }
                            else
                            {
                                ServerSend(cmd.ApagaTela());
                                ServerSend(Produto.IdProduto + " - " + Produto.NomeProduto);
                                ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                                ServerSend("QUANTIDADE ???");
                                Thread.Sleep(1000);
                                ServerSend(cmd.ApagaTela());
                                ServerSend(Produto.IdProduto + " - " + Produto.NomeProduto);
                                Rotina = 7;
                                ServerCompareRotina(Rotina);
                                break;
                            }
                        }
                        else
                        {
                            // decimal.TryParse follows the current culture, so whether a typed ','
                            // (echoed only in this step) is read as the decimal separator depends
                            // on it; zero, negative and unparsable values all return to step 7.
                            if (!decimal.TryParse(dados, out decimal quantidadeDecimal) || quantidadeDecimal <= 0)
                            {
                                ServerSend(cmd.ApagaTela());
                                ServerSend(Produto.IdProduto + " - " + Produto.NomeProduto);
                                ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                                ServerSend("QUANTIDADE ???"); // Quantidade inválida
                                Thread.Sleep(1000);
                                ServerSend(cmd.ApagaTela());
                                ServerSend(Produto.IdProduto + " - " + Produto.NomeProduto);
                                Rotina = 7; // Voltar para digitar novamente
                                ServerCompareRotina(Rotina);
                                break;
                            }
                            // Verifica se o valor é decimal
                            if (!decimal.TryParse(dados.Trim(), out quantidadeDecimal) || quantidadeDecimal <= 0)
                            {
                                ServerSend(cmd.ApagaTela());
                                ServerSend(Produto.IdProduto + " - " + Produto.NomeProduto);
                                ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                                ServerSend("QUANTIDADE ???");
                                Thread.Sleep(1000);
                                ServerSend(cmd.ApagaTela());
                                ServerSend(Produto.IdProduto + " - " + Produto.NomeProduto);
                                Rotina = 7;
                                ServerCompareRotina(Rotina);
                                break;
                            }
                            // Unidade "un" não aceita quantidade fracionada
                            if (Produto.SiglaUnidadeMedida?.ToLower() == "un" && quantidadeDecimal != Math.Floor(quantidadeDecimal))
                            {
                                ServerSend(cmd.ApagaTela());
                                ServerSend("QUANTIDADE NAO");
                                ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                                ServerSend("PERMITIDA !");
                                Thread.Sleep(1000);
                                ServerSend(cmd.ApagaTela());
                                ServerSend("INFORME");
                                ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                                ServerSend("NOVAMENTE !");
                                Thread.Sleep(1000);
                                ServerSend(cmd.ApagaTela());
                                ServerSend(Produto.IdProduto + " - " + Produto.NomeProduto);
                                Rotina = 7;
                                ServerCompareRotina(Rotina);
                                break;
                            }

                            // For example, a quantity of 3 at a PrecoVenda of 4.50 gives
                            // ValorTotal 13.50.
                            ItemOperacaoComandaModel item = new ItemOperacaoComandaModel
                            {
                                Produto = Produto,
                                OperacaoComanda = OperacaoComanda,
                                Operador = Operador,
                                Terminal = Terminal,
                                Quantidade = quantidadeDecimal,
                                ValorTotal = quantidadeDecimal * Produto.PrecoVenda
                            };

                            OperacaoComandaDao dItem = new OperacaoComandaDao();
                            string[] resultado = dItem.ItemOperacaoComandaManter(item).Split('|');
                            if (resultado[0] == "ins_ok")
                            {
                                ServerSend(cmd.ApagaTela());
                                ServerSend("PRODUTO LANCADO");
                                ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                                ServerSend(string.Format(@"TOTAL {0}", item.ValorTotal.ToString("C2")));
                                Thread.Sleep(1000);
                                ServerSend(cmd.ApagaTela());
                                ServerSend(OperacaoComanda.Comanda.DescricaoComanda);
                            }
                            else
                            {
                                ServerSend(cmd.ApagaTela());
                                ServerSend("ERRO AO LANCAR");
                                ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                                ServerSend("PRODUTO ! :(");
                                Thread.Sleep(1000);
                                ServerSend(cmd.ApagaTela());
                                ServerSend(OperacaoComanda.Comanda.DescricaoComanda);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Any exception while parsing or saving shows the same failure message as
                        // a rejected insert.
                        ServerSend(cmd.ApagaTela());
                        ServerSend("ERRO AO LANCAR");
                        ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                        ServerSend("PRODUTO ! :(");
                        Thread.Sleep(1000);
                        ServerSend(cmd.ApagaTela());
                        ServerSend(OperacaoComanda.Comanda.DescricaoComanda);
                    }
                    // Reached after a save attempt, successful or not, and after any exception;
                    // the validation branches above leave through their own calls to step 7 or 5.
                    Rotina = 5;
                    ServerCompareRotina(Rotina);
                    break;
                case 9:
                    // Step 9 decides on the first character of rx only.
                    char rxCaracter = rx[0];
                    switch (rxCaracter)
                    {
                        case '\r':
                            // Enter re-runs step 6, which weighs the product again from the code
                            // still held in dados.
                            Rotina = 6;
                            break;
                        case '0':
                            // "0" switches to typing a quantity by hand for the same product.
                            Rotina = 7;
                            ServerSend(cmd.ApagaTela());
                            ServerSend(Produto.IdProduto + " - " + Produto.NomeProduto);
                            break;
                        default:
                            // Anything else, such as a late scale reply, leaves the choice waiting.
                            return;
                    }
                    ServerCompareRotina(Rotina);
                    break;
                // Steps 10 to 21 take no action.
                case 10:
                    break;
                case 11:
                    break;
                case 12:
                    break;
                case 13:
                    break;
                case 14:
                    break;
                case 15:
                    break;
                case 16:
                    break;
                case 17:
                    break;
                case 18:
                    break;
                case 19:
                    break;
                case 20:
                    break;
                case 21:
                    break;
            }
        }
        /// <summary>
        /// Handles one received chunk. The checks read the field rx, which ServerReceive and the
        /// splitting loop set to the same text as sRx before each call. A multi-character chunk
        /// without a leading STX is split into single keys handled by recursive calls, an STX chunk
        /// is a scale reading, and a single key is dispatched below and then appended to dados
        /// unless it is Backspace. Any exception shows its message, waits two seconds and restarts
        /// at the operator prompt.
        /// </summary>
        private void ServerCompareRx(string sRx)
        {
            try
            {
                // ASCII decoding turns each byte above 127 into '?', so two such bytes arrive as
                // "??"; that chunk matches no key and adds nothing to dados.
                if (rx == "??")
                    rx = "";

                // Keys that arrive together in one read are handled one at a time.
                if (rx.Length > 1 && rx[0] != '\x0002')
                {
                    foreach (char tecla in sRx)
                    {
                        rx = tecla.ToString();
                        ServerCompareRx(rx);
                    }
                    return;
                }

                if (rx.Length > 1)
                {
                    dados += rx;
                    // A chunk that starts with STX is taken as a scale reading. STX is
                    // removed and the first five characters of the accumulated input are read as
                    // grams. For example, "\x0200350" with empty input gives 00350 / 1000 = 0.35.
                    // Fewer than five characters throws and ends in the catch below, which resets
                    // the terminal to the operator prompt.
                    dados = (decimal.Parse(dados.Replace("\x0002", string.Empty).Substring(0, 5)) / 1000M).ToString();
                    ServerCompareRotina(Rotina);
                    return;
                }

                // Enter hands the collected input to the current step; ESC abandons everything and
                // restarts at the operator prompt.
                switch (sRx[0])
                {
                    case '\r':
                        ServerCompareRotina(Rotina);
                        break;
                    case '\x001B': // ESC
                        Rotina = 0;
                        ServerCompareRotina(Rotina);
                        break;
                    case '\x0008': // Delet
                        dados = dados.Replace("\x0008", String.Empty);
                        int[] iRotina = { 1, 2, 4, 6, 7, 8 };
                        if (iRotina.Contains(Rotina))
                        {
                            Rotina -= 1;
                            if (Rotina == 3)
                            {
                                ServerSend(cmd.ApagaTela());
                                ServerSend(Operador.IdOperador + " - " + Operador.NomeOperador);
                            }
                            else
                            if (Rotina == 4)
                            {
                                ServerSend(cmd.ApagaTela());
                                ServerSend(Operador.IdOperador + " - " + Operador.NomeOperador);
                            }
                            else if (Rotina == 5)
                            {
                                ServerSend(cmd.ApagaTela());
                                ServerSend(OperacaoComanda.Comanda.DescricaoComanda);
                            }
                            else if (Rotina == 7)
                            {
                                ServerSend(cmd.ApagaTela());
                                ServerSend(Produto.IdProduto + " - " + Produto.NomeProduto);
                            }
                            else
                                ServerSend(cmd.ApagaTela());

                            dados = string.Empty;
                            ServerCompareRotina(Rotina);
                        }
                        break;
                    case ',':
                        // ',' is echoed only while typing a quantity; elsewhere the method returns
                        // before the comma is appended, so it never enters dados.
                        if (Rotina == 8)
                            ServerSend(",");
                        else
                            return;
                        break;
                    case '.':
                        // '.' cancels from any step after 0, shows a notice and returns to the
                        // operator prompt.
                        if (Rotina >= 1)
                        {
                            ServerSend(cmd.ApagaTela());
                            ServerSend("OPERACAO");
                            ServerSend(cmd.PosicionaCursorLLCC(2, 1));
                            ServerSend("CANCELADA !");
                            Thread.Sleep(500);
                            Rotina = 0;
                            ServerCompareRotina(Rotina);
                        }
                        break;
                    // In step 9, '0' is the "no" answer and goes straight to step 9; elsewhere it
                    // is a digit like the others.
                    case '0':
                        if (Rotina == 9)
                            ServerCompareRotina(Rotina);
                        else
                        if (Rotina > 2 && Rotina != 9)
                            ServerSend(rx);
                        else
                            ServerSend("*");
                        break;
                    case '1':
                        // Digits are echoed from step 3 on; in steps 0 to 2 each is shown as '*',
                        // masking both the operator code and the password.
                        if (Rotina > 2)
                            ServerSend(rx);
                        else
                            ServerSend("*");
                        break;
                    case '2':
                        if (Rotina > 2)
                            ServerSend(rx);
                        else
                            ServerSend("*");
                        break;
                    case '3':
                        if (Rotina > 2)
                            ServerSend(rx);
                        else
                            ServerSend("*");
                        break;
                    case '4':
                        if (Rotina > 2)
                            ServerSend(rx);
                        else
                            ServerSend("*");
                        break;
                    case '5':
                        if (Rotina > 2)
                            ServerSend(rx);
                        else
                            ServerSend("*");
                        break;
                    case '6':
                        if (Rotina > 2)
                            ServerSend(rx);
                        else
                            ServerSend("*");
                        break;
                    case '7':
                        if (Rotina > 2)
                            ServerSend(rx);
                        else
                            ServerSend("*");
                        break;
                    case '8':
                        if (Rotina > 2)
                            ServerSend(rx);
                        else
                            ServerSend("*");
                        break;
                    case '9':
                        if (Rotina > 2)
                            ServerSend(rx);
                        else
                            ServerSend("*");
                        break;
                }
                // Runs after the dispatch above, so a key that changed the step is appended to the
                // freshly cleared dados of the next step; for example, the Enter that confirms a
                // product leaves "\r" at the start of the quantity input.
                if (rx != "\x0008" && rx != "??")
                    dados += rx;
            }
            catch (Exception erro)
            {
                // Shows the exception message, pauses, then restarts the dialog at step 0.
                ServerSend(cmd.ApagaTela());
                ServerSend(erro.Message);
                Thread.Sleep(2000);
                ServerSend("ERRO: REINICIANDO TERMINAL");
                ServerSend(erro.Message);
                ServerCompareRotina(0);
            }
        }
        /// <summary>
        /// Turns a scale reply into a weight: STX and ETX are trimmed from both ends and an
        /// all-digit remainder is read as thousandths. For example, "\x0200350\x03" gives 350 /
        /// 1000 = 0.35. Blank replies and replies with any other character, including the "SEM
        /// RESPOSTA" and "ERRO" texts from ReceberRespostaBalanca, give 0. A digit string beyond
        /// int range makes int.Parse throw.
        /// </summary>
        private decimal TratarPeso(string respostaBruta)
        {
            if (string.IsNullOrWhiteSpace(respostaBruta))
                return 0.000M;

            respostaBruta = respostaBruta.Trim(new char[] { '\x02', '\x03' });

            if (respostaBruta.All(char.IsDigit))
            {
                int pesoInteiro = int.Parse(respostaBruta);
                decimal peso = pesoInteiro / 1000M;
                return peso;
            }

            return 0.000M; // formato inválido
        }
        /// <summary>
        /// Polls DataAvailable every 50 ms until data arrives or timeout milliseconds pass, then
        /// takes what one Read returns, up to 256 bytes. It returns "SEM RESPOSTA" on timeout and
        /// "ERRO" after an exception or a zero-byte read; a reply split over several packets yields
        /// only what had arrived by that Read.
        /// </summary>
        private string ReceberRespostaBalanca(int timeout = 1000)
        {
            try
            {
                byte[] buffer = new byte[256];
                var stream = Microterminal.GetStream();
                DateTime inicio = DateTime.Now;

                // Aguarda dados ficarem disponíveis (até o timeout)
                while (!stream.DataAvailable)
                {
                    Thread.Sleep(50);
                    if ((DateTime.Now - inicio).TotalMilliseconds > timeout)
                        return "SEM RESPOSTA";
                }

                int bytesRead = stream.Read(buffer, 0, buffer.Length);
                if (bytesRead > 0)
                {
                    return Encoding.ASCII.GetString(buffer, 0, bytesRead);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao ler da balança: " + ex.Message);
            }
            return "ERRO";
        }
    }
}
