using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for ReceiptSMSSentSuccessfullyControl.xaml
    /// </summary>
    public partial class ReceiptSMSSentSuccessfullyControl : UserControl
    {
        /// <summary>
        /// This only builds the control from its XAML; no other setup happens here.
        /// </summary>
        public ReceiptSMSSentSuccessfullyControl()
        {
            InitializeComponent();
        }
    }
}
