using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for LegacyMainMenuControl.xaml
    /// </summary>
    public partial class LegacyMainMenuControl : UserControl
    {
        public LegacyMainMenuControl()
        {
            InitializeComponent();
        }
    }
}
