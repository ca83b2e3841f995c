using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for ShowSnapshotControl.xaml
    /// </summary>
    public partial class ShowSnapshotControl : UserControl
    {
        public ShowSnapshotControl()
        {
            InitializeComponent();
        }
    }
}
