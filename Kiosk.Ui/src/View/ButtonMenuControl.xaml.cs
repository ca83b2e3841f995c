using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for ButtonMenuControl.xaml
    /// </summary>
    public partial class ButtonMenuControl : UserControl
    {
        public ButtonMenuControl()
        {
            InitializeComponent();
        }
    }
}
