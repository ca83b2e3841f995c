using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for CheckoutProcessingDeviceControl.xaml
    /// </summary>
    public partial class CheckoutProcessingDeviceControl : UserControl
    {
        /// <summary>
        /// This only builds the control from its XAML; no other setup happens here.
        /// </summary>
        public CheckoutProcessingDeviceControl()
        {
            InitializeComponent();
        }
    }
}
