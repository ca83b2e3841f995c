using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for ReceiptEmailValidationFailedControl.xaml
    /// </summary>
    public partial class ReceiptEmailValidationFailedControl : UserControl
    {
        /// <summary>
        /// This only builds the control from its XAML; no other setup happens here.
        /// </summary>
        public ReceiptEmailValidationFailedControl()
        {
            InitializeComponent();
        }
    }
}
