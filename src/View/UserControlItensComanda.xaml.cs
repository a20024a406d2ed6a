/*
 * Shows the items of one comanda operation for viewing. The list binds to its item collection, the
 * title uses the comanda's description, and the total is formatted as two-decimal currency in the
 * current culture.
 */
using Dravavan.TerminalConsultaServer.Dao;
using Dravavan.TerminalConsultaServer.Model;
using System.Windows;
using System.Windows.Controls;

namespace Dravavan.TerminalConsultaServer.View
{
    /// <summary>
    /// Interaction logic for UserControlItensComanda.xaml
    /// </summary>
    public partial class UserControlItensComanda : UserControl
    {
        public UserControlItensComanda(OperacaoComandaModel operacaoComanda)
        {
            InitializeComponent();
            ListViewItensComanda.ItemsSource = operacaoComanda.ListaItenComanda;

            textblockTitulo.Text =  string.Format("Lista de itens {0}",operacaoComanda.Comanda.DescricaoComanda);

            textblockValorTotalComanda.Text = string.Format("Total {0}", operacaoComanda.ValorTotal.ToString("C2"));
        }
    }
}
