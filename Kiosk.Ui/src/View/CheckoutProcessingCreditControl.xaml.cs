using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for CheckoutProcessingCreditControl.xaml
    /// </summary>
    public partial class CheckoutProcessingCreditControl : UserControl
    {
        /// <summary>
        /// This only builds the control from its XAML; no other setup happens here.
        /// </summary>
        public CheckoutProcessingCreditControl()
        {
            InitializeComponent();
        }
    }
}
