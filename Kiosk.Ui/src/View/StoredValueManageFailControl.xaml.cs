using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for StoredValueManageFailControl.xaml
    /// </summary>
    public partial class StoredValueManageFailControl : UserControl
    {
        /// <summary>
        /// This only builds the control from its XAML; no other setup happens here.
        /// </summary>
        public StoredValueManageFailControl()
        {
            InitializeComponent();
        }
    }
}
