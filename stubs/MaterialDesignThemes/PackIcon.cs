// Stand-in for MaterialDesignThemes: an icon shown as its kind's name.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind
    {
        WindowMinimize,
        WindowMaximize,
        Close,
        Play,
        Stop,
        Pencil,
        Delete,
        Plus,
        Refresh
    }

    /// <summary>
    /// Shows the kind's name as text, where the library draws the icon itself.
    /// </summary>
    public class PackIcon : TextBlock
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
            new PropertyMetadata(PackIconKind.WindowMinimize, (d, e) => ((PackIcon)d).Text = e.NewValue.ToString()));

        public PackIcon()
        {
            Text = Kind.ToString();
        }

        public PackIconKind Kind
        {
            get { return (PackIconKind)GetValue(KindProperty); }
            set { SetValue(KindProperty, value); }
        }
    }
}
