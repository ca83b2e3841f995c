using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for HotButtonControl.xaml
    /// </summary>
    public partial class HotButtonControl : UserControl
    {
        public HotButtonControl()
        {
            InitializeComponent();
        }
    }
}
