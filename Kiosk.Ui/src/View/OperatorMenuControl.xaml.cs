using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for OperatorMenuControl.xaml
    /// </summary>
    public partial class OperatorMenuControl : UserControl
    {
        public OperatorMenuControl()
        {
            InitializeComponent();
        }
    }
}
