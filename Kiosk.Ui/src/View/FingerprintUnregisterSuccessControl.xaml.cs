using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for FingerprintUnregisterSuccessControl.xaml
    /// </summary>
    public partial class FingerprintUnregisterSuccessControl : UserControl
    {
        /// <summary>
        /// This only builds the control from its XAML; no other setup happens here.
        /// </summary>
        public FingerprintUnregisterSuccessControl()
        {
            InitializeComponent();
        }
    }
}
