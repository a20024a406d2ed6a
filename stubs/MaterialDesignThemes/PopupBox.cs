// Stand-in for MaterialDesignThemes: a button that opens its content in a popup (template in Themes/Defaults.xaml).
using System.Windows;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf
{
    public class PopupBox : ContentControl
    {
        public static readonly DependencyProperty IsPopupOpenProperty = DependencyProperty.Register(
            nameof(IsPopupOpen), typeof(bool), typeof(PopupBox),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public PopupBox()
        {
            // A chosen menu item closes the popup.
            AddHandler(MenuItem.ClickEvent, new RoutedEventHandler((sender, e) => IsPopupOpen = false));
        }

        public bool IsPopupOpen
        {
            get { return (bool)GetValue(IsPopupOpenProperty); }
            set { SetValue(IsPopupOpenProperty, value); }
        }
    }
}
