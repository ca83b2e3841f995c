/*
 * Code-behind for the device tests view; its only behavior is a button handler that scrolls the
 * main scroll viewer back to the top.
 */
using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for AdminDeviceTestsControl.xaml
    /// </summary>
    public partial class AdminDeviceTestsControl : UserControl
    {

        public AdminDeviceTestsControl()
        {
            InitializeComponent();
        }

        private void btnBackToTop_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            svMain.ScrollToHome();
        }
    }
}
