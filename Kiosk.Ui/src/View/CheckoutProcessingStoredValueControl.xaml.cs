using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for CheckoutProcessingStoredValueControl.xaml
    /// </summary>
    public partial class CheckoutProcessingStoredValueControl : UserControl
    {
        /// <summary>
        /// This only builds the control from its XAML; no other setup happens here.
        /// </summary>
        public CheckoutProcessingStoredValueControl()
        {
            InitializeComponent();
        }
    }
}
