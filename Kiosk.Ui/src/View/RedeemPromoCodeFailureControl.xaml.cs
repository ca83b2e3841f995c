using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for RedeemPromoCodeFailureControl.xaml
    /// </summary>
    public partial class RedeemPromoCodeFailureControl : UserControl
    {
        /// <summary>
        /// This only builds the control from its XAML; no other setup happens here.
        /// </summary>
        public RedeemPromoCodeFailureControl()
        {
            InitializeComponent();
        }
    }
}
