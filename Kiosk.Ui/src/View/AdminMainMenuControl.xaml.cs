using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for AdminMainMenuControl.xaml
    /// </summary>
    public partial class AdminMainMenuControl : UserControl
    {
        public AdminMainMenuControl()
        {
            InitializeComponent();
        }
    }
}
