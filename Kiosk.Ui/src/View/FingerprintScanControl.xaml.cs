using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for FingerprintScanControl.xaml
    /// </summary>
    public partial class FingerprintScanControl : UserControl
    {
        public FingerprintScanControl()
        {
            InitializeComponent();
        }
    }
}
