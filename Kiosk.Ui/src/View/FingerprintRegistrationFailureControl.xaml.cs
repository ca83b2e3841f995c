using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for FingerprintRegistrationFailureControl.xaml
    /// </summary>
    public partial class FingerprintRegistrationFailureControl : UserControl
    {
        /// <summary>
        /// This only builds the control from its XAML; no other setup happens here.
        /// </summary>
        public FingerprintRegistrationFailureControl()
        {
            InitializeComponent();
        }
    }
}
