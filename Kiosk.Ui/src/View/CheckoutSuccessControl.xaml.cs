using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for CheckoutSuccessControl.xaml
    /// </summary>
    public partial class CheckoutSuccessControl : UserControl
    {
        public CheckoutSuccessControl()
        {
            InitializeComponent();
        }
    }
}
