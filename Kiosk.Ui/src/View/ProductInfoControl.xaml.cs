using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for ProductInfoControl.xaml
    /// </summary>
    public partial class ProductInfoControl : UserControl
    {
        public ProductInfoControl()
        {
            // Builds the product details view from its XAML; the control has no code-behind logic.
            InitializeComponent();
        }
    }
}
