using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for AddCreditSuccessControl.xaml
    /// </summary>
    public partial class AddCreditSuccessControl : UserControl
    {
        public AddCreditSuccessControl()
        {
            InitializeComponent();
        }
    }
}
