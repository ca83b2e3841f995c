using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for FingerprintRegistrationControl.xaml
    /// </summary>
    public partial class FingerprintRegistrationControl : UserControl
    {
        /// <summary>
        /// This only builds the control from its XAML; no other setup happens here.
        /// </summary>
        public FingerprintRegistrationControl()
        {
            InitializeComponent();
        }
    }
}
