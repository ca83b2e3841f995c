using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for FingerprintLookupFailedControl.xaml
    /// </summary>
    public partial class FingerprintLookupFailedControl : UserControl
    {
        /// <summary>
        /// This only builds the control from its XAML; no other setup happens here.
        /// </summary>
        public FingerprintLookupFailedControl()
        {
            InitializeComponent();
        }
    }
}
