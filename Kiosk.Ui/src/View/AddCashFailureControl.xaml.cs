using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for AddCashFailureControl.xaml
    /// </summary>
    public partial class AddCashFailureControl : UserControl
    {
        public AddCashFailureControl()
        {
            InitializeComponent();
        }
    }
}
