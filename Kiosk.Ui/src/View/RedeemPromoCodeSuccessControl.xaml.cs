using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for RedeemPromoCodeSuccessControl.xaml
    /// </summary>
    public partial class RedeemPromoCodeSuccessControl : UserControl
    {
        /// <summary>
        /// This only builds the control from its XAML; no other setup happens here.
        /// </summary>
        public RedeemPromoCodeSuccessControl()
        {
            InitializeComponent();
        }
    }
}
