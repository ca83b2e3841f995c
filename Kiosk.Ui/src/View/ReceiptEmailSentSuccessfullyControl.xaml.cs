using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for ReceiptEmailSentSuccessfullyControl.xaml
    /// </summary>
    public partial class ReceiptEmailSentSuccessfullyControl : UserControl
    {
        /// <summary>
        /// This only builds the control from its XAML; no other setup happens here.
        /// </summary>
        public ReceiptEmailSentSuccessfullyControl()
        {
            InitializeComponent();
        }
    }
}
