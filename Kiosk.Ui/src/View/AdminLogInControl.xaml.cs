using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for AdminLogInControl.xaml
    /// </summary>
    public partial class AdminLogInControl : UserControl
    {
        public AdminLogInControl()
        {
            InitializeComponent();
        }
    }
}
