using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for ProductTempLockedControl.xaml
    /// </summary>
    public partial class ProductTempLockedControl : UserControl
    {
        public ProductTempLockedControl()
        {
            InitializeComponent();
        }
    }
}
