using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for AddCashProcessingControl.xaml
    /// </summary>
    public partial class AddCashProcessingControl : UserControl
    {
        public AddCashProcessingControl()
        {
            InitializeComponent();
        }
    }
}
