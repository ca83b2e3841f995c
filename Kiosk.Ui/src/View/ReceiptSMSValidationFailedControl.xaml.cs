using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for ReceiptSMSValidationFailedControl.xaml
    /// </summary>
    public partial class ReceiptSMSValidationFailedControl : UserControl
    {
        /// <summary>
        /// This only builds the control from its XAML; no other setup happens here.
        /// </summary>
        public ReceiptSMSValidationFailedControl()
        {
            InitializeComponent();
        }
    }
}
