/*
 * Main window of the terminal server. A button starts a background thread that accepts TCP
 * clients, matches each one to a registered terminal by IP, stores it in listaTerminais and hands
 * it to RotinasMicroterminal. A DispatcherTimer on the UI thread prunes closed sockets from that
 * list every 8 seconds and reloads both list views. listaTerminais is shared across threads under
 * travaTerminais, and control updates from the listener thread go through Dispatcher.Invoke.
 * Stopping or closing the window closes every connection, stops the listener and aborts the
 * thread.
 */
using MaterialDesignThemes.Wpf;
using Dravavan.TerminalConsultaServer.Bus;
using Dravavan.TerminalConsultaServer.Dao;
using Dravavan.TerminalConsultaServer.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;

namespace Dravavan.TerminalConsultaServer.View
{
    /// <summary>
    /// Interaction logic for ViewPrincipal.xaml
    /// </summary>
    public partial class ViewPrincipal : Window
    {
        //
        // Delegates
        //
        delegate void DManipulaButtonIniciaServidor();
        /// <summary>
        /// These delegate types wrap the parameterless methods handed to Dispatcher.Invoke, so
        /// control updates requested from other threads run on the UI thread.
        /// </summary>
        delegate void DPopularListViewComanda();
        delegate void DpopularListViewTerminais();


        //Variáveis de instância
        public Thread ServidorThread;
        public Thread ListasThread;
        /// <summary>
        /// Replaced by a new instance for each accepted terminal, so this field only references the
        /// one created for the latest connection.
        /// </summary>
        public RotinasMicroterminal Rotinas;

        public IPAddress IpServidor;
        /// <summary>
        /// Set to 1001 in the constructor; the listener binds to IpServidor on this port.
        /// </summary>
        int Porta;

        TcpListener Servidor;
        /// <summary>
        /// Holds the most recently accepted client.
        /// </summary>
        TcpClient Microterminal;
        /// <summary>
        /// Incremented for each accepted client whose remote endpoint could be read, and reset to 0
        /// when the server is stopped.
        /// </summary>
        long ConexoesAceitas;
        /// <summary>
        /// Both the listener thread and the timer tick on the UI thread read and write this list,
        /// under travaTerminais. The tick replaces the list instance rather than editing it.
        /// </summary>
        List<TerminalModel> listaTerminais;
        /// <summary>
        /// Lock object guarding listaTerminais between the listener thread and the UI thread.
        /// </summary>
        readonly object travaTerminais = new object();
        /// <summary>
        /// Written by the listener thread for each accepted client; it holds the most recently
        /// accepted terminal.
        /// </summary>
        TerminalModel terminalModel;

        /// <summary>
        /// 0 means stopped and 1 means running. The listener thread sets 1 after Start, and the
        /// stop handler sets 0. Both the button label and the click handler branch on it.
        /// </summary>
        int StatusServidor;

        /// <summary>
        /// Ticks every 8 seconds on the UI thread to prune disconnected terminals and refresh the
        /// lists.
        /// </summary>
        DispatcherTimer dispatcherTimer;


        /// <summary>
        /// POPULA THE LISTVIEW WITH THE CONNECTED TERMINALS
        /// </summary>
        private void popularListViewTerminais()
        {
            // WPF rejects direct Items.Add while ItemsSource is set, so the binding is detached
            // before items are added one by one.
            listViewTerminais.ItemsSource = null;
            lock (travaTerminais)
            {
                foreach (TerminalModel terminal in listaTerminais)
                {
                    listViewTerminais.Items.Add(terminal);
                }
            }
        }









        /// <summary>
        /// ManageS ALL REQUEST WITH THE CLIENTS
        /// </summary>
        private void ServerConnectionRequest()
        {
            // Runs on ServidorThread. The button update is passed through the dispatcher because
            // this thread cannot touch controls directly.
            DManipulaButtonIniciaServidor manipulaButton = ManipulaButtonServico;
            // Runs until the listener is stopped, or the thread is aborted by stop or window close.
            while (true)
            {
                try
                {
                    // Called at the top of every pass, so StatusServidor is set to 1 and the
                    // button label refreshed before each accept.
                    Servidor.Start();
                    StatusServidor = 1;
                    this.Dispatcher.Invoke(manipulaButton);

                    // Blocks until a client connects or the listener is stopped.
                    Microterminal = Servidor.AcceptTcpClient();

                    IPEndPoint clientEndPoint = (IPEndPoint)Microterminal.Client.RemoteEndPoint;
                    string ipTerminalConectado = string.Empty;
                    // Only a client with a readable remote endpoint is registered, counted and
                    // started.
                    if (clientEndPoint != null)
                    {
                        ConexoesAceitas += 1;
                        ipTerminalConectado = clientEndPoint.Address.ToString();
                        TerminalDao terminalDao = new TerminalDao();
                        // Registered terminals are queried by the connecting IP, then filtered
                        // again here by exact EnderecoIp match.
                        var terminaisCadastrados = terminalDao.TerminalGetLista(new TerminalModel { EnderecoIp = ipTerminalConectado });
                        if (terminaisCadastrados.Where(x => x.EnderecoIp == ipTerminalConectado).Any())
                        {
                            // Single throws InvalidOperationException if two registered terminals
                            // share the IP. The matching catch shows the message and the loop goes
                            // back to accepting.
                            terminalModel = terminaisCadastrados.Where(x => x.EnderecoIp == ipTerminalConectado).Single();
                        }
                        else
                        {
                            // An unregistered IP is still tracked and started, with Ativo 0 and a
                            // description marking it as not enabled.
                            terminalModel = new TerminalModel
                            {
                                Ativo = 0,
                                EnderecoIp = ipTerminalConectado,
                                Descricao = "TERMINAL NÃO HABILITADO",
                            };

                        }
                        // The accepted socket is stored on the model so that the timer and the
                        // stop path can poll or close it.
                        terminalModel.Conectado = 1;
                        terminalModel.Conexao = Microterminal;

                        lock (travaTerminais)
                        {
                            // Keeps at most one entry per IP. When the same IP reconnects, the
                            // earlier entry is removed and the new model with the new socket takes
                            // its place.
                            if (!listaTerminais.Where(x => x.EnderecoIp == ipTerminalConectado).Any())
                            {
                                //Terminal ainda não cadastrado
                                listaTerminais.Add(terminalModel);
                            }
                            else
                            {
                                //Terminal cadastrado

                                TerminalModel terminalAnterior = listaTerminais.Where(x => x.EnderecoIp == ipTerminalConectado).Single();
                                listaTerminais.Remove(terminalAnterior);
                                listaTerminais.Add(terminalModel);
                            }
                        }

                        // Only a terminal accepted in this pass gets its routines.
                        Rotinas = new RotinasMicroterminal();
                        // Each accepted connection gets its own RotinasMicroterminal, which
                        // receives both the socket and the matched terminal model.
                        Rotinas.IniciarRotinas(Microterminal, terminalModel);
                    }
                }
                catch (SocketException ex)
                {
                    // Interrupted (WSAEINTR) is raised when the listener is stopped while
                    // AcceptTcpClient is waiting. The terminal list is then emptied and the
                    // listener thread ends.
                    if (ex.SocketErrorCode == SocketError.Interrupted)
                    {
                        lock (travaTerminais)
                            listaTerminais.Clear();
                        // Closes the last accepted client before the thread returns. Socket errors
                        // other than Interrupted fall through, and the loop accepts again.
                        Microterminal.Close();
                        return;
                    }
                }
                catch (InvalidOperationException ex)
                {
                    // These message boxes are raised from the listener thread. After the message,
                    // the loop goes on accepting.
                    MessageBox.Show(ex.Message);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        //Método que controla o botão de iniciar o servidor
        private void ManipulaButtonServico()
        {
            // Any StatusServidor value other than 0 or 1 leaves the label and icons unchanged.
            if (StatusServidor == 0)
            {
                textBlockButtonIniciarServidor.Text = "INICIAR SERVIDOR";

                IconPlay.Visibility = Visibility.Visible;
                IconStop.Visibility = Visibility.Collapsed;
            }
            else if (StatusServidor == 1)
            {
                textBlockButtonIniciarServidor.Text = "PARAR SERVIDOR";

                IconPlay.Visibility = Visibility.Collapsed;
                IconStop.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// POPULA THE LISTVIEW WITH THE ITENS OF THE COMANDA
        /// </summary>
        private void PopularListViewComanda()
        {
            try
            {
                // A fresh OperacaoComandaModel is passed as the query argument with all its
                // defaults. The result replaces the list view's ItemsSource outright.
                OperacaoComandaDao operacaoComandaDao = new OperacaoComandaDao();
                List<OperacaoComandaModel> listaOperacaoComandaModel = operacaoComandaDao.OperacaoComandaGetLista(new OperacaoComandaModel());
                listViewComanda.ItemsSource = listaOperacaoComandaModel;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "mensagem de erro");
            }
        }

        /// <summary>
        /// Dispatcher.Invoke runs synchronously, and runs inline when already on the UI thread. Any
        /// exception is rethrown to the caller, which is the timer tick.
        /// </summary>
        private void PopularListas()
        {
            try
            {
                DpopularListViewTerminais dpopularViewTerminais = popularListViewTerminais;
                DPopularListViewComanda popularListaComanda = PopularListViewComanda;
                this.Dispatcher.Invoke(dpopularViewTerminais);
                this.Dispatcher.Invoke(popularListaComanda);
            }
            catch (Exception)
            {

                throw;
            }
        }


        private void IniciarServidor()
        {
            try
            {
                // Only the thread is created here. StatusServidor becomes 1 later, once the thread
                // has called Servidor.Start.
                ServidorThread = new Thread(this.ServerConnectionRequest);
                ServidorThread.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }






        /// <summary>
        /// If a step throws, for example when the IPServer setting cannot be parsed, the error is
        /// shown and the later steps are skipped, so the listener and timer are not created.
        /// </summary>
        public ViewPrincipal()
        {
            try
            {
                InitializeComponent();

                Rotinas = new RotinasMicroterminal();
                listaTerminais = new List<TerminalModel>();

                // The listen address comes from application settings and must be a literal IP
                // address, not a host name.
                IpServidor = IPAddress.Parse(Properties.Settings.Default.IPServer);
                Porta = 1001;

                Servidor = new TcpListener(IpServidor, Porta);
                Microterminal = new TcpClient();

                StatusServidor = 0; //0 = desligado 1 = ligado




                dispatcherTimer = new DispatcherTimer();
                dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
                // The first refresh runs 8 seconds after the window is built.
                dispatcherTimer.Interval = TimeSpan.FromSeconds(8);
                dispatcherTimer.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Erro na inicialização");
            }
        }









        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped while the tick works and restarted at the end, so the 8 seconds
            // count from the end of each refresh.
            dispatcherTimer.Stop();

            // Remove terminais desconectados
            List<TerminalModel> terminaisConectados = new List<TerminalModel>();
            lock (travaTerminais)
            {
                foreach (var x in listaTerminais)
                {
                    bool conectado = false;
                    try
                    {
                        // An entry with a null or not-Connected client is dropped without closing
                        // it.
                        if (x.Conexao != null && x.Conexao.Connected)
                        {
                            Socket s = x.Conexao.Client;
                            // Poll returns true when data is readable or the peer has closed. With
                            // Available == 0 the true result can only mean closed. Example: the
                            // peer hung up, Poll is true and Available is 0, so socketConnected is
                            // false and the socket is closed.
                            bool socketConnected = !(s.Poll(0, SelectMode.SelectRead) && s.Available == 0);

                            if (socketConnected)
                            {
                                conectado = true;
                            }
                            else
                            {
                                // A socket found closed by the peer is closed here, so its
                                // terminal leaves the list on this tick.
                                x.Conexao.Close();
                            }
                        }
                    }
                    catch
                    {
                        // Any exception while probing counts as disconnected, and the terminal is
                        // dropped.
                        conectado = false;
                    }

                    if (conectado)
                    {
                        terminaisConectados.Add(x);
                    }
                }
                // The listener thread adds to this list only under the same lock.
                listaTerminais = terminaisConectados;
            }



            // The view is first bound to the pruned list. PopularListas below then detaches that
            // binding and refills Items directly from the same list.
            listViewTerminais.ItemsSource = null;
            listViewTerminais.Items.Clear();
            listViewTerminais.ItemsSource = listaTerminais;

            try
            {
                // The comanda list is loaded twice per tick, once inside PopularListas and once by
                // the direct call. Errors from PopularListas go to the console, not a dialog.
                PopularListas();
                PopularListViewComanda();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Erro ao atualizar comandas: " + ex.Message);
            }

            // The next refresh is scheduled only after this one has finished.
            dispatcherTimer.Start();
        }












        //ATALHOS DO FORMULARIO

        private void ButtoClose_Click(object sender, RoutedEventArgs e)
        {
            
            this.Close();

        }

        private void ButtonMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a left-button press drags the borderless window.
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }





        /// <summary>
        /// METODO QUE INICIA O SERVIDOR CASO ELE ESTEJA DESLIGADO E PARA O SERVIDOR
        /// SE ELE ESTIVER ATIVADO
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonIniciarServidor_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Start only when stopped. The running branch asks for confirmation before tearing
                // anything down.
                if (StatusServidor == 0)
                {

                    IniciarServidor();
                }
                else if (StatusServidor == 1)
                {
                    if (MessageBox.Show("Deseja realmente parar o serviços de comandas ?","Responda",MessageBoxButton.YesNo,MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // Every connected terminal is closed, then stopping the listener makes the
                        // blocked AcceptTcpClient throw. The thread is aborted afterwards.
                        lock (travaTerminais)
                            foreach (TerminalModel terminal in listaTerminais)
                                terminal.Conexao.Close();
                        // Stopping the listener makes the blocked AcceptTcpClient throw
                        // Interrupted, which empties the list and ends the thread.
                        this.Servidor.Stop();
                        this.Microterminal.Close();
                        ServidorThread.Abort();
                    
                        listViewTerminais.ItemsSource = null;
                        // A new list instance replaces the shared one. popularListViewTerminais
                        // then shows it, empty.
                        listaTerminais = new List<TerminalModel>();
                        popularListViewTerminais();
                        
                        // Because this handler runs on the UI thread, the button is refreshed by
                        // calling ManipulaButtonServico directly instead of through the
                        // dispatcher. Any exception anywhere in this handler is swallowed without
                        // a message.
                        StatusServidor = 0;
                        ConexoesAceitas = 0;

                        ManipulaButtonServico();
                        MessageBox.Show("ATENÇÃO!\nO SERVIÇO DE COMANDAS FOI PARADO\n\n\nSerá necessário reiniciar todos os Microterminais.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }

                }
            }
            catch (Exception)
            {
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Comandas are shown as soon as the window loads, before the first timer tick.
            PopularListViewComanda();
        }

        private void ButtonComandas_Click(object sender, RoutedEventArgs e)
        {
            
            // Each management button opens its user control inside a modal ViewAuxiliar dialog.
            ViewAuxiliar viewAuxiliar = new ViewAuxiliar(new UserControlComandas());
            viewAuxiliar.ShowDialog();
        }

        private void ButtonOperadores_Click(object sender, RoutedEventArgs e)
        {
            
            ViewAuxiliar viewAuxiliar = new ViewAuxiliar(new UserControlOperadores());
            viewAuxiliar.ShowDialog();
        }

        private void ButtonTerminais_Click(object sender, RoutedEventArgs e)
        {
            
            ViewAuxiliar viewAuxiliar = new ViewAuxiliar(new UserControlTerminais());
            viewAuxiliar.ShowDialog();
        }

        private void AcaoVisualizarItens_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MenuItem menuItemAcoes = (MenuItem)sender;
                // The menu item's parent StackPanel carries the row's OperacaoComandaModel as
                // DataContext. If it is absent, the as-cast yields null and the next line throws
                // into the catch.
                StackPanel stackPanelAcoes = (StackPanel)menuItemAcoes.Parent;

                OperacaoComandaModel operacaoComanda = stackPanelAcoes.DataContext as OperacaoComandaModel;

                // The items are loaded into the model before the dialog opens, so the control
                // receives them ready to show.
                operacaoComanda.ListaItenComanda = new OperacaoComandaDao().ItemOperacaoComandaGetLista(operacaoComanda);

                ViewAuxiliar view = new ViewAuxiliar(new UserControlItensComanda(operacaoComanda));
                view.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Mensagem de erro");
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            string mensagem = "Atenção !\n\nO fechamento desta aplicação fará com que todos os terminais de comanda parem de operar.\n\nDeseja realmente encerrar o Servidor de terminais ?";
            if (MessageBox.Show(mensagem,
                                "Responda",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Exclamation) == MessageBoxResult.No)
            {
                // Answering No cancels the close and leaves the server and every connection
                // running.
                e.Cancel = true;
            }
            else
            {
                lock (travaTerminais)
                    foreach (TerminalModel terminal in listaTerminais)
                        terminal.Conexao.Close();
                this.Servidor.Stop();
                this.Microterminal.Close();
                // ServidorThread is null if the server was never started in this session.
                if (ServidorThread != null) ServidorThread.Abort();
                // Shuts down the whole application, not just this window.
                Application.Current.Shutdown();
            }
        }

        private void AcaoLimparComanda_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Obtém o item selecionado pelo menu de ações
                MenuItem menuItemAcoes = (MenuItem)sender;
                StackPanel stackPanelAcoes = (StackPanel)menuItemAcoes.Parent;
                // The comanda comes from the row's DataContext, the same way as in the view-items
                // action.
                OperacaoComandaModel operacaoComanda = stackPanelAcoes.DataContext as OperacaoComandaModel;

                // Confirmação com o usuário
                var resultado = MessageBox.Show(
                    "Deseja realmente limpar todos os itens desta comanda?",
                    "Confirmação",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question
                );

                if (resultado == MessageBoxResult.Yes)
                {
                    // Executa a rotina para limpar a comanda
                    string retorno = new OperacaoComandaDao().LimparComanda(operacaoComanda);

                    // Exibe resultado
                    if (retorno == string.Empty)
                        MessageBox.Show($"Comanda limpa com sucesso.", "Resultado", MessageBoxButton.OK, MessageBoxImage.Information);
                    else
                        MessageBox.Show(retorno, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                    // The listing is refreshed whether LimparComanda returned an empty string,
                    // meaning success, or an error message.
                    PopularListViewComanda(); // Atualiza a listagem
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao limpar comanda\nDetalhes: {ex.Message}", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
