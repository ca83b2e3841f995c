using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for CheckoutFailureInsufficientFundsControl.xaml
    /// </summary>
    public partial class CheckoutFailureInsufficientFundsControl : UserControl
    {
        /// <summary>
        /// This only builds the control from its XAML; no other setup happens here.
        /// </summary>
        public CheckoutFailureInsufficientFundsControl()
        {
            InitializeComponent();
        }
    }
}
