/*
 * Manages comanda records in a WPF user control that switches between a list and an edit form. The
 * single comanda field does two jobs: it is the filter handed to ComandaDao when the list loads,
 * and it is the record whose id is kept when the form is saved. Search, edit and delete replace it
 * with a filter model or the clicked row's model, and LimparTela resets it to an empty one. Saves
 * and inactivations go through ComandaDao.ComandaManter, and its pipe-separated reply decides the
 * snackbar message.
 */
using MaterialDesignThemes.Wpf;
using Dravavan.TerminalConsultaServer.Dao;
using Dravavan.TerminalConsultaServer.Model;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dravavan.TerminalConsultaServer.View
{
    /// <summary>
    /// Interaction logic for UserControlComandas.xaml
    /// </summary>
    public partial class UserControlComandas : UserControl
    {
        /// <summary>
        /// Handlers mostly replace this reference rather than change it, so a save after LimparTela
        /// carries no earlier id.
        /// </summary>
        private ComandaModel comanda;

        public UserControlComandas()
        {
            InitializeComponent();
            comanda = new ComandaModel();
        }
        /// <summary>
        /// Resets the form controls and the shared model, so the next save uses a fresh model's id
        /// and the next list load runs with an empty filter.
        /// </summary>
        private void LimparTela()
        {
            comanda = new ComandaModel();
            textBoxDesricao.Clear();
            textBoxNumero.Clear();
            CheckBoxInativo.IsChecked = false;
        }
        /// <summary>
        /// Tela 1 shows the list and hides the form and cancel button. Tela 2 does the reverse and
        /// puts focus on the description box. Any other value leaves visibility unchanged.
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
                
                textBoxDesricao.Focus();
            }
        }
        /// <summary>
        /// Binds the list to whatever ComandaDao returns for the current comanda used as a filter.
        /// DAO failures are only shown in a message box, and the previous items stay in place.
        /// </summary>
        private void CarregarListaComanda()
        {
            try
            {
                ListViewComanda.ItemsSource = new ComandaDao().ComandaGetLista(comanda);
            }
            catch (Exception erro)
            {
                MessageBox.Show(erro.Message, "Mensagem de erro");
            }
        }
        private void ComandaManter()
        {
            try
            {
                // Carries over the id of the model being edited. A model freshly created by
                // LimparTela supplies its default id instead.
                int idcomanda = 0;
                if (comanda != null)
                    idcomanda = comanda.IdComanda;

                // Builds a new model from the form fields instead of editing the shared one, so
                // only the fields on the form are sent.
                comanda = new ComandaModel()
                {
                    IdComanda = idcomanda,
                    DescricaoComanda = textBoxDesricao.Text,
                    Ativo = 1,
                    NumeroComanda = textBoxNumero.Text
                };

                if (CheckBoxInativo.IsChecked.GetValueOrDefault())
                    comanda.Ativo = 0;
             
                // The DAO reply is split on '|'. The first part is a status code, and for updates
                // the second part holds 'inativa' when the saved record is inactive, so
                // 'upd_ok|inativa' leads to the longer warning message.
                string[] resultado = new ComandaDao().ComandaManter(comanda).Split('|');

                switch (resultado[0])
                {
                    case "ins_ok":
                        SnackbarFive.MessageQueue.Enqueue("Comanda cadastrada com sucesso !");
                        SnackbarFive.IsActive = true;
                        // Clearing runs before the reload, so the list is fetched with an empty
                        // filter instead of the record just saved.
                        AlternarTela(1);
                        LimparTela();
                        CarregarListaComanda();
                        break;
                    case "upd_ok":
                        string mensagem = string.Empty;

                        if (resultado[1] == "inativa")
                        {
                            mensagem = string.Format("Comanda atualizada com sucesso !\n\n Obs: a comanda {0} está inativa e não será possivel a utilização da mesma nos terminais.",comanda.NumeroComanda);
                        }
                        else
                        {
                            mensagem = "Comanda atualizada com sucesso !";
                        }

                        SnackbarFive.MessageQueue.Enqueue(mensagem);
                        SnackbarFive.IsActive = true;
                        AlternarTela(1);
                        LimparTela();
                        CarregarListaComanda();
                        break;
                    case "del_ok":
                        SnackbarFive.MessageQueue.Enqueue("Comanda inativada com sucesso !");
                        SnackbarFive.IsActive = true;
                        AlternarTela(1);
                        LimparTela();
                        CarregarListaComanda();
                        break;
                    default:
                        // Any unrecognised status, including an error text from the DAO, is raised
                        // so the catch below shows it under the 'Erro' caption.
                        throw new Exception(string.Format("Erro ao gravar comanda !\n{0}",resultado[0]));
                }
            }
            catch (Exception erro)
            {
                MessageBox.Show(erro.Message, "Erro");
            }
        }
        private void LinkRetornar_Click(object sender, RoutedEventArgs e)
        {
            AlternarTela(1);
        }
        private void buttonCancelar_Click(object sender, RoutedEventArgs e)
        {
            AlternarTela(1);
        }
        private void buttonNovoCadastro_Click(object sender, RoutedEventArgs e)
        {
            LimparTela();
            textBlockTitulo.Text = "Novo cadastro";
            AlternarTela(2);
        }
        /// <summary>
        /// Enter runs a search. The same text fills both the number and the description of a fresh
        /// filter model, which also drops any record loaded for editing.
        /// </summary>
        private void textBoxPesquisa_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                comanda = new ComandaModel()
                {
                    NumeroComanda = textBoxPesquisa.Text,
                    DescricaoComanda = textBoxPesquisa.Text
                };
                CarregarListaComanda();
            }
        }
        private void buttonEdit_Click(object sender, RoutedEventArgs e)
        {
            // The button sits inside a row's Grid, whose DataContext is that row's bound
            // ComandaModel. That model becomes the record the form will save.
            Button botao = (Button)sender;
            Grid grid = botao.Parent as Grid;
            comanda = (grid.DataContext as ComandaModel);

            textBoxDesricao.Text = comanda.DescricaoComanda;
            // The number is trimmed only for display; the model keeps its value until the form is
            // saved.
            textBoxNumero.Text = comanda.NumeroComanda.Trim();

            CheckBoxInativo.IsChecked = comanda.Ativo == 0;
            
            textBlockTitulo.Text = "Editar cadastro";
            
            AlternarTela(2);
        }
        private void buttonDelete_Click(object sender, RoutedEventArgs e)
        {
            Button botao = (Button)sender;
            Grid grid = botao.Parent as Grid;
            comanda = (grid.DataContext as ComandaModel);
            string[] resultado = new string[0];

            try
            {
                // Inactivation is an update: the clicked model is saved with Ativo set to 0, and
                // only 'upd_ok' counts as success.
                if (System.Windows.MessageBox.Show(string.Format("Deseja realmente inativar a comanda {0} ?", comanda.NumeroComanda), "Responda", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    comanda.Ativo = 0;
                    resultado = new ComandaDao().ComandaManter(comanda).Split('|');

                    if (resultado[0] == "upd_ok")
                    {
                        LimparTela();
                        CarregarListaComanda();                       
                        SnackbarFive.MessageQueue.Enqueue("Comanda inativada com sucesso !");
                        SnackbarFive.IsActive = true;
                    }
                    else
                        throw new Exception(resultado[0]);
                }
            }
            catch (Exception erro)
            {
                // An empty resultado means the DAO call itself threw, so the exception message is
                // shown; otherwise the DAO's status text is shown.
                MessageBox.Show(string.Format("Erro ao inativar comanda N. {0}!\n\n{1}",comanda.NumeroComanda,resultado.Length > 0 ? resultado[0] : erro.Message));
            }
        }
        private void buttonRefresh_Click(object sender, RoutedEventArgs e)
        {
            CarregarListaComanda();
        }

        private void buttonSalvar_Click(object sender, RoutedEventArgs e)
        {
            // Description and number must both hold non-blank text before anything is sent. The
            // first empty one gets the focus.
            if (textBoxDesricao.Text.Trim() == string.Empty)
            {
                MessageBox.Show("Informe a descrição para a comanda !");
                textBoxDesricao.Focus();
            }
            else
            if (textBoxNumero.Text.Trim() == string.Empty)
            {
                MessageBox.Show("Informe o numero da comanda !");
                textBoxNumero.Focus();
            }
            else
                ComandaManter();
        }

        /// <summary>
        /// Fills the list on first display, using the empty filter created in the constructor.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            CarregarListaComanda();
        }
    }
}
