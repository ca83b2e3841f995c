using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for StoredValueManageAccountControl.xaml
    /// </summary>
    public partial class StoredValueManageAccountControl : UserControl
    {
        /// <summary>
        /// This only builds the control from its XAML; no other setup happens here.
        /// </summary>
        public StoredValueManageAccountControl()
        {
            InitializeComponent();
        }
    }
}
