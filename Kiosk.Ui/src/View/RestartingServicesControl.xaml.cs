using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for RestartingServicesControl.xaml
    /// </summary>
    public partial class RestartingServicesControl : UserControl
    {
        public RestartingServicesControl()
        {
            InitializeComponent();
        }
    }
}
