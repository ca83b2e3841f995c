using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for InvalidBarcodeControl.xaml
    /// </summary>
    public partial class InvalidBarcodeControl : UserControl
    {
        public InvalidBarcodeControl()
        {
            InitializeComponent();
        }
    }
}
