/*
 * Code-behind for the PIN entry control: shortly after construction it focuses the PIN box and
 * selects its text, the touch keyboard opens on focus, and it closes on unload.
 */
namespace Kiosk.Ui.View
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for FingerprintIdentityControl
    /// </summary>
    public partial class FingerprintIdentityControl : UserControl
    {
        public FingerprintIdentityControl()
        {
            this.InitializeComponent();
            this.SetupTextBox();
        }

        private async void SetupTextBox()
        {
            // The constructor does not await this method, so focus and selection happen about 100
            // ms after construction.
            await System.Threading.Tasks.Task.Delay(100);
            this.TbEnterPin.Focus();
            this.TbEnterPin.SelectAll();
        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            WPFTabTip.TabTip.Open();
        }

        private void FingerprintIdentityUnloaded(object sender, RoutedEventArgs e)
        {
            WPFTabTip.TabTip.Close();
        }
    }
}
