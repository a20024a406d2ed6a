/*
 * Manages operators in a WPF user control that switches between a list and an edit form, in the
 * same way as the comanda screen. The operador field is both the filter sent to OperadorDao when
 * the list loads and the record whose id is reused on save. Search, edit and delete replace it,
 * and LimparTela resets it. OperadorManter sends the form values, including the password, and
 * reads a pipe-separated status reply to pick the snackbar message. The password box accepts only
 * typed digits.
 */
using MaterialDesignThemes.Wpf;
using Dravavan.TerminalConsultaServer.Dao;
using Dravavan.TerminalConsultaServer.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dravavan.TerminalConsultaServer.View
{
    /// <summary>
    /// Interaction logic for UserControlOperadores.xaml
    /// </summary>
    public partial class UserControlOperadores : UserControl
    {
        private OperadorModel operador;

        public UserControlOperadores()
        {
            InitializeComponent();
            operador = new OperadorModel();
        }
        /// <summary>
        /// Also blanks the code label and the password box, and swaps in an empty model so the next
        /// save and list load start without an earlier id or filter.
        /// </summary>
        private void LimparTela()
        {
            operador = new OperadorModel();
            textBoxNomeOperador.Clear();
            TextblockCodigoOperador.Text = string.Empty;            
            PasswordBoxSenha.Clear();            
            CheckBoxInativo.IsChecked = false;

        }
        /// <summary>
        /// Tela 1 shows the list. Tela 2 shows the form and focuses the name box. Any other value
        /// changes nothing.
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
            else if (tela == 2)
            {
                gridLista.Visibility = Visibility.Hidden;
                textBoxTituloLista.Visibility = Visibility.Hidden;
                buttonCancelar.Visibility = Visibility.Visible;
                gridCadastro.Visibility = Visibility.Visible;
                stackPanelTituloCadastro.Visibility = Visibility.Visible;
                textBoxNomeOperador.Focus();
            }
        }
        /// <summary>
        /// Lists operators matching the current operador as a filter. Errors are only shown, and
        /// the previous items stay in place.
        /// </summary>
        private void CarregarListaOperadores()
        {
            try
            {
                ListViewOperador.ItemsSource = new OperadorDao().OperadorGetLista(operador);
            }
            catch (Exception erro)
            {
                MessageBox.Show(erro.Message, "Mensagem de erro");
            }
        }
        private void OperadorManter()
        {
            try
            {
                // Keeps the id of the row being edited. After LimparTela, the new model's default
                // id is used instead.
                int idoperador = 0;
                if (operador != null)
                    idoperador = operador.IdOperador;

                operador = new OperadorModel()
                {
                    IdOperador = idoperador,
                    NomeOperador = textBoxNomeOperador.Text,
                    Senha = PasswordBoxSenha.Password
                };
                
                // Ativo is always set explicitly here: 0 when the inactive box is checked, 1
                // otherwise.
                if (CheckBoxInativo.IsChecked.GetValueOrDefault())
                    operador.Ativo = 0;
                else
                    operador.Ativo = 1;
             
                // The reply is split on '|'. The first part is the status, and on 'upd_ok' a
                // second part of 'inativa' marks an inactive operator, so 'upd_ok|inativa' adds
                // the note that the terminals cannot be used.
                string[] resultado = new OperadorDao().OperadorManter(operador).Split('|');

                switch (resultado[0])
                {
                    case "ins_ok":
                        SnackbarFive.MessageQueue.Enqueue("Operador cadastrado com sucesso !");
                        SnackbarFive.IsActive = true;
                        // Switching and clearing before the reload makes the list come back
                        // unfiltered, not filtered by the operator just saved.
                        AlternarTela(1);
                        LimparTela();
                        CarregarListaOperadores();
                        break;
                    case "upd_ok":
                        string mensagem = string.Empty;

                        mensagem = "Operador atualizado com sucesso !";
                       
                        if (resultado[1] == "inativa")
                            mensagem = string.Format("Operador atualizado com sucesso !\n\nObs: o operador {0} está inativo e não será possivel a utilização dos terminais.",operador.NomeOperador);


                        SnackbarFive.MessageQueue.Enqueue(mensagem);
                        SnackbarFive.IsActive = true;
                        AlternarTela(1);
                        LimparTela();
                        CarregarListaOperadores();
                        break;
                    case "del_ok":
                        SnackbarFive.MessageQueue.Enqueue("Operador inativado com sucesso !");
                        SnackbarFive.IsActive = true;
                        AlternarTela(1);
                        LimparTela();
                        CarregarListaOperadores();
                        break;
                    default:
                        // Unknown codes become an exception, so the catch shows them in the 'Erro'
                        // box.
                        throw new Exception(string.Format("Erro ao gravar operador !\n{0}",resultado[0]));
                }
            }
            catch (Exception erro)
            {
                MessageBox.Show(erro.Message, "Erro");
            }
        }
        /// <summary>
        /// Leaving the form discards any loaded record, so a later list load runs unfiltered.
        /// </summary>
        private void LinkRetornar_Click(object sender, RoutedEventArgs e)
        {
            LimparTela();
            operador = new OperadorModel();
            AlternarTela(1);
        }
        private void buttonCancelar_Click(object sender, RoutedEventArgs e)
        {
            LimparTela();
            operador = new OperadorModel();
            AlternarTela(1);
        }
        private void buttonNovoCadastro_Click(object sender, RoutedEventArgs e)
        {
            LimparTela();
            textBlockTitulo.Text = "Novo cadastro";
            AlternarTela(2);
        }
        /// <summary>
        /// Enter builds a filter that uses the search text as a name and, when it parses as a
        /// number, as an id. For example '12.7' parses to 12.7f and Convert.ToInt32 rounds it to
        /// 13, while 'abc' fails to parse and leaves the id at 0.
        /// </summary>
        private void textBoxPesquisa_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                operador = new OperadorModel()
                {
                    NomeOperador = textBoxPesquisa.Text
                };

                float val = 0;

                try
                {
                    val = float.Parse(textBoxPesquisa.Text);
                    operador.IdOperador = Convert.ToInt32(val);
                }
                catch (Exception)
                {
                    // Also reached when the value is outside the Int32 range, because
                    // Convert.ToInt32 then throws an OverflowException.
                    operador.IdOperador = 0;
                }

                CarregarListaOperadores();
            }
        }
        private void buttonEdit_Click(object sender, RoutedEventArgs e)
        {
            // The row's Grid carries the bound OperadorModel as its DataContext. That model
            // becomes the record the form edits.
            Button botao = (Button)sender;
            Grid grid = botao.Parent as Grid;
            operador = (grid.DataContext as OperadorModel);

            textBoxNomeOperador.Text = operador.NomeOperador;
            TextblockCodigoOperador.Text = string.Format("Código do operador: {0}",operador.IdOperador);

            if (operador.Ativo == 0)
                CheckBoxInativo.IsChecked = true;
             
            textBlockTitulo.Text = "Editar cadastro";
            // Loads the stored password into the box, so a save without retyping sends the same
            // value.
            PasswordBoxSenha.Password = operador.Senha;
               
            AlternarTela(2);
        }
        private void buttonDelete_Click(object sender, RoutedEventArgs e)
        {
            Button botao = (Button)sender;
            Grid grid = botao.Parent as Grid;
            operador = (grid.DataContext as OperadorModel);
            string[] resultado = new string[0];
          
            try
            {
                // Inactivation saves the clicked model with Ativo 0 through the same DAO call used
                // for edits. Only 'upd_ok' counts as success.
                if (System.Windows.MessageBox.Show(string.Format("Deseja realmente inativar o Operador {0} ?", operador.NomeOperador), "Responda", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    operador.Ativo = 0;
                    resultado = new OperadorDao().OperadorManter(operador).Split('|');
                    if (resultado[0] == "upd_ok")
                    {
                        LimparTela();
                        CarregarListaOperadores();                       
                        SnackbarFive.MessageQueue.Enqueue("Operador inativado com sucesso !");
                        SnackbarFive.IsActive = true;
                    }
                    else
                        throw new Exception(resultado[0]);
                }
            }
            catch (Exception erro)
            {
                // An empty resultado means the DAO call threw, so its message is shown; otherwise
                // the DAO's status text is shown.
                MessageBox.Show(string.Format("Erro ao inativar Operador N. {0}!\n\n{1}",operador.NomeOperador, resultado.Length > 0 ? resultado[0] : erro.Message));
            }
        }
        private void buttonRefresh_Click(object sender, RoutedEventArgs e)
        {
            CarregarListaOperadores();
        }
        private void buttonSalvar_Click(object sender, RoutedEventArgs e)
        {
            // Name and password must both be non-blank. The first blank one takes focus, and
            // nothing is saved.
            if (textBoxNomeOperador.Text.Trim() == string.Empty)
            {
                MessageBox.Show("Informe o nome do Operador !");
                textBoxNomeOperador.Focus();
            }
            else
            if (PasswordBoxSenha.Password.Trim() == string.Empty)
            {
                MessageBox.Show("Informe a senha do Operador !");
                PasswordBoxSenha.Focus();
            }
            else
                OperadorManter();
        }

        /// <summary>
        /// The first display lists operators with the empty filter created in the constructor.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            CarregarListaOperadores();
        }

        /// <summary>
        /// Marking the event handled stops the text from reaching the box, so typed input is
        /// limited to digits.
        /// </summary>
        private void PasswordBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!e.Text.All(Char.IsDigit))
            {
                e.Handled = true;
            }
        }
    }
}
