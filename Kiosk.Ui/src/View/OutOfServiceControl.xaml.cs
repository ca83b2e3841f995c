using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for OutOfServiceControl.xaml
    /// </summary>
    public partial class OutOfServiceControl : UserControl
    {
        public OutOfServiceControl()
        {
            InitializeComponent();
        }
    }
}
