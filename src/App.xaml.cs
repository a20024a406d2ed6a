using System.Windows;

namespace Dravavan.TerminalConsultaServer
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
