using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for StoredValueManageProcessingControl.xaml
    /// </summary>
    public partial class StoredValueManageProcessingControl : UserControl
    {
        /// <summary>
        /// This only builds the control from its XAML; no other setup happens here.
        /// </summary>
        public StoredValueManageProcessingControl()
        {
            InitializeComponent();
        }
    }
}
