using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for FingerprintRegistrationProcessingControl.xaml
    /// </summary>
    public partial class FingerprintRegistrationProcessingControl : UserControl
    {
        /// <summary>
        /// This only builds the control from its XAML; no other setup happens here.
        /// </summary>
        public FingerprintRegistrationProcessingControl()
        {
            InitializeComponent();
        }
    }
}
