using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for StoredValueManageUserInputControl.xaml
    /// </summary>
    public partial class StoredValueManageUserInputControl : UserControl
    {
        /// <summary>
        /// This only builds the control from its XAML; no other setup happens here.
        /// </summary>
        public StoredValueManageUserInputControl()
        {
            InitializeComponent();
        }
    }
}
