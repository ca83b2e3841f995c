using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for FingerprintRegistrationSuccessControl.xaml
    /// </summary>
    public partial class FingerprintRegistrationSuccessControl : UserControl
    {
        /// <summary>
        /// This only builds the control from its XAML; no other setup happens here.
        /// </summary>
        public FingerprintRegistrationSuccessControl()
        {
            InitializeComponent();
        }
    }
}
