using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for RedeemPromoCodeProcessingControl.xaml
    /// </summary>
    public partial class RedeemPromoCodeProcessingControl : UserControl
    {
        /// <summary>
        /// This only builds the control from its XAML; no other setup happens here.
        /// </summary>
        public RedeemPromoCodeProcessingControl()
        {
            InitializeComponent();
        }
    }
}
