/*
 * Generic window that hosts any user control passed to its constructor inside GridPrincipal, with
 * buttons to close or minimize it and Escape as a close shortcut.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dravavan.TerminalConsultaServer.View
{
    /// <summary>
    /// Lógica interna para ViewAuxiliar.xaml
    /// </summary>
    public partial class ViewAuxiliar : Window
    {
        public ViewAuxiliar(UserControl userControl)
        {
            InitializeComponent();

            GridPrincipal.Children.Add(userControl);
        }

        #region Eventos
        private void ButtoClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        private void ButtonMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Preview handler, so Escape closes the window even when the hosted control has focus.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }
        #endregion
    }
}
