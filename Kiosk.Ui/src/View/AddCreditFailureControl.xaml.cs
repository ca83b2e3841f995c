using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for AddCreditFailureControl.xaml
    /// </summary>
    public partial class AddCreditFailureControl : UserControl
    {
        public AddCreditFailureControl()
        {
            InitializeComponent();
        }
    }
}
