using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for StoredValueAddCashControl.xaml
    /// </summary>
    public partial class StoredValueAddCashControl : UserControl
    {
        public StoredValueAddCashControl()
        {
            InitializeComponent();
        }
    }
}
