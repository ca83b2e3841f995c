/*
 * Code-behind for the screen saver view that passes its rendered size to its view model and then
 * takes keyboard focus.
 */
using Kiosk.Ui.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for ScreenSaverControl.xaml
    /// </summary>
    public partial class ScreenSaverControl : UserControl
    {
        public ScreenSaverControl()
        {
            InitializeComponent();
        }
        private void ScreenSaverLoaded(object sender, RoutedEventArgs e)
        {
            ScreenSaverViewModel vm = (ScreenSaverViewModel)DataContext;
            vm.ActualHeight = ActualHeight;
            vm.ActualWidth = ActualWidth;
            // A UserControl is not focusable by default, so Focus() would fail without this.
            Focusable = true;
            Focus();
        }
    }
}
