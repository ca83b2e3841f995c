using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for DialogMessageControl.xaml
    /// </summary>
    public partial class DialogMessageControl : UserControl
    {
        public DialogMessageControl()
        {
            InitializeComponent();
        }
    }
}
