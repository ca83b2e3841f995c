using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for CheckoutFailureControl.xaml
    /// </summary>
    public partial class CheckoutFailureControl : UserControl
    {
        public CheckoutFailureControl()
        {
            InitializeComponent();
        }
    }
}
