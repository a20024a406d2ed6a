/*
 * Manages the terminal register screen: a list view filled from TerminalDao and a form for
 * creating or editing one terminal. The single terminal field is shared by every path: it is the
 * argument passed to the list query, the record whose id a save keeps, and the row picked for edit
 * or inactivation. Saves go through TerminalDao.TerminalManter, whose reply is a pipe-separated
 * string whose first part selects the outcome. After a success the view returns to the list,
 * resets the field and reloads.
 */
using Dravavan.TerminalConsultaServer.Dao;
using Dravavan.TerminalConsultaServer.Model;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dravavan.TerminalConsultaServer.View
{
    /// <summary>
    /// Lógica interna para UserControlTerminais.xaml
    /// </summary>
    public partial class UserControlTerminais : UserControl
    {
        /// <summary>
        /// Current terminal; holds the search filter, the row chosen for edit or inactivation, or a
        /// blank model after a reset, and is read both by the list query and by the save.
        /// </summary>
        TerminalModel terminal;

        /// <summary>
        /// Resets the form and replaces the shared terminal with a new model, so the next save and
        /// list load start from a fresh model instead of the last edited or searched one.
        /// </summary>
        private void LimparTela()
        {
            terminal = new TerminalModel();
            textBoxDescricaoTerminal.Clear();
            textBoxEndereçoIp.Clear();
            CheckBoxInativo.IsChecked = false;
            CheckBoxAutenticaSenha.IsChecked = false;
        }
        /// <summary>
        /// Switches between the two views: 1 shows the list and its title, 2 shows the form, its
        /// title and the cancel button, then focuses the description box; any other value changes
        /// nothing.
        /// </summary>
        private void AlternarTela(int tela)
        {
            if (tela == 1)
            {
                buttonCancelar.Visibility = Visibility.Hidden;
                gridCadastro.Visibility = Visibility.Hidden;
                stackPanelTituloCadastro.Visibility = Visibility.Hidden;

                gridLista.Visibility = Visibility.Visible;
                textBoxTituloLista.Visibility = Visibility.Visible;
            }
            else if(tela == 2)
            {
                gridLista.Visibility = Visibility.Hidden;
                textBoxTituloLista.Visibility = Visibility.Hidden;

                buttonCancelar.Visibility = Visibility.Visible;
                gridCadastro.Visibility = Visibility.Visible;
                stackPanelTituloCadastro.Visibility = Visibility.Visible;

                textBoxDescricaoTerminal.Focus();
            }
        }
        private void CarregarListaTerminais()
        {
            try
            {
                // The current terminal is passed as the query argument, so a search entered in
                // textBoxPesquisa shapes this result until something replaces the field.
                ListViewTerminal.ItemsSource = new TerminalDao().TerminalGetLista(terminal);
            }
            catch (Exception Erro)
            {

                // Load errors only show a message, and the list keeps its previous items because
                // ItemsSource is not reassigned.
                MessageBox.Show(Erro.Message, "Mensagem de erro");
            }
        }
        private void TerminalManter()
        {
            try
            {
                // Keeps the id of the terminal being edited, set by buttonEdit_Click, so an edit
                // resends the same id while a new register sends the id of the blank model made by
                // LimparTela.
                int idTerminal = 0;
                if (terminal != null)
                    idTerminal = terminal.IdTerminal;

                terminal = new TerminalModel()
                {
                    IdTerminal = idTerminal,
                    Descricao = textBoxDescricaoTerminal.Text,
                    EnderecoIp = textBoxEndereçoIp.Text,
                };

                // The form's checkbox means inactive, so the flag is inverted: checked gives Ativo
                // 0, unchecked gives Ativo 1.
                if ((bool)CheckBoxInativo.IsChecked)
                    terminal.Ativo = 0;
                else
                    terminal.Ativo = 1;

                if ((bool)CheckBoxAutenticaSenha.IsChecked)
                    terminal.AutenticaSenha = 1;
                else
                    terminal.AutenticaSenha = 0;

                // The reply is split on '|': the first part is a status such as ins_ok, upd_ok or
                // del_ok, and for upd_ok the second part is compared with inativa, so
                // "upd_ok|inativa" adds the inactive note to the message.
                string[] RetornoIUD = new TerminalDao().TerminalManter(terminal).Split('|');

                switch (RetornoIUD[0])
                {
                    case "ins_ok":
                        SnackbarFive.MessageQueue.Enqueue("Terminal cadastrado com sucesso !");
                        SnackbarFive.IsActive = true;

                        AlternarTela(1);
                        // LimparTela runs before the reload so the list is queried with a fresh
                        // model rather than the one just saved.
                        LimparTela();
                        CarregarListaTerminais();
                        break;

                    case "upd_ok":
                        string mensagem = string.Empty;
                        if (RetornoIUD[1] == "inativa")
                        {
                            mensagem = string.Format("Terminal atualizado com sucesso !" +
                                "\n\nObs: o Terminal {0} está inativo e não será possivel a utilização dos terminais.",
                                terminal.Descricao);
                        }
                        else
                        {
                            mensagem = "Terminal atualizado com sucesso !";
                        }

                        SnackbarFive.MessageQueue.Enqueue(mensagem);
                        SnackbarFive.IsActive = true;


                        AlternarTela(1);
                        LimparTela();
                        CarregarListaTerminais();
                        break;

                    case "del_ok":
                        SnackbarFive.MessageQueue.Enqueue("Terminal inativado com sucesso !");
                        SnackbarFive.IsActive = true;


                        AlternarTela(1);
                        LimparTela();
                        CarregarListaTerminais();
                        break;

                    default:
                        // Any other status becomes an exception so the catch below shows it in an
                        // error box, and the form stays open with its values.
                        throw new Exception(string.Format("Erro ao gravar Terminal !\n{0}", RetornoIUD[0]));
                }
            }
            catch (Exception Erro)
            {

                MessageBox.Show(Erro.Message, "Erro");
            }
        }
        public UserControlTerminais()
        {
            InitializeComponent();

            terminal = new TerminalModel();
        }

        #region Eventos
        private void LinkRetornar_Click(object sender, RoutedEventArgs e)
        {
            LimparTela();

            terminal = new TerminalModel();
            AlternarTela(1);
        }
        private void buttonCancelar_Click(object sender, RoutedEventArgs e)
        {
            LimparTela();

            terminal = new TerminalModel();
            AlternarTela(1);
        }
        private void buttonNovoCadastro_Click(object sender, RoutedEventArgs e)
        {
            LimparTela();
            textBlockTitulo.Text = "Novo cadastro";
            AlternarTela(2);
        }

        private void textBoxPesquisa_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                terminal = new TerminalModel()
                {
                    Descricao = textBoxPesquisa.Text,
                    EnderecoIp = textBoxPesquisa.Text,
                };

                // Numeric text is also tried as an id: "42" sets IdTerminal 42, while text that
                // float.Parse rejects, such as "abc", throws and leaves IdTerminal 0; description
                // and IP always carry the raw text.
                float valorBuscaFloat = 0;

                try
                {
                    valorBuscaFloat = float.Parse(textBoxPesquisa.Text);
                    terminal.IdTerminal = Convert.ToInt32(valorBuscaFloat);
                }
                catch (Exception)
                {
                    terminal.IdTerminal = 0;
                }

                CarregarListaTerminais();
            }
        }

        private void buttonEdit_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            Grid gridRow = (Grid)button.Parent;

            terminal = gridRow.DataContext as TerminalModel;

            textBoxDescricaoTerminal.Text = terminal.Descricao;
            textBoxEndereçoIp.Text = terminal.EnderecoIp;

            if(terminal.Ativo == 0)
                CheckBoxInativo.IsChecked = true;

            if (terminal.AutenticaSenha == 1)
                CheckBoxAutenticaSenha.IsChecked = true;

            textBlockTitulo.Text = "Editar cadastro";
            AlternarTela(2);
        }

        private void buttonDelete_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            Grid gridRow = (Grid)button.Parent;

            terminal = gridRow.DataContext as TerminalModel;

            // Starts empty so the catch can tell a DAO reply, shown as msg[0], from an exception
            // thrown before any reply arrived.
            string[] msg = { };
            try
            {
                if (MessageBox.Show(string.Format("Deseja realmente inativar o Terminal {0} ?",
                    terminal.Descricao), 
                    "Responda", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    // Inactivation goes through the same save call with Ativo set to 0, so success
                    // is reported as upd_ok.
                    terminal.Ativo = 0;

                    msg = new TerminalDao().TerminalManter(terminal).Split('|');
                    if (msg[0] == "upd_ok")
                    {
                        LimparTela();
                        CarregarListaTerminais();
                        SnackbarFive.MessageQueue.Enqueue("Terminal inativado com sucesso !");
                        SnackbarFive.IsActive = true;
                    }
                    else
                        throw new Exception(msg[0]);
                }
            }
            catch (Exception Erro)
            {
                MessageBox.Show(
                string.Format("Erro ao inativar Terminal N. {0}!" +
                "\n\n{1}",
                terminal.Descricao, msg.Length > 0 ? msg[0] : Erro.Message));
            }
        }

        private void buttonRefresh_Click(object sender, RoutedEventArgs e)
        {
            CarregarListaTerminais();
        }


        private void buttonSalvar_Click(object sender, RoutedEventArgs e)
        {
            if (textBoxDescricaoTerminal.Text.Trim() == string.Empty)
            {
                MessageBox.Show("Informe o nome do Terminal !");
                textBoxDescricaoTerminal.Focus();
            }
            else if (textBoxEndereçoIp.Text.Trim() == string.Empty)
            {
                MessageBox.Show("Informe o endereço IP do Terminal !");
                textBoxEndereçoIp.Focus();
            }
            else
            {
                TerminalManter();
            }
        }


        #endregion

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            CarregarListaTerminais();
        }

        private void PasswordBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Blocks any input chunk holding a non-digit; setting Handled stops the text from
            // reaching the box.
            if (!e.Text.All(Char.IsDigit))
            {
                e.Handled = true;
            }
        }
    }
}
