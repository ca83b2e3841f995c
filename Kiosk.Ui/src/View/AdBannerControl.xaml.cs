using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for AdBannerControl.xaml
    /// </summary>
    public partial class AdBannerControl : UserControl
    {
        public AdBannerControl()
        {
            InitializeComponent();
        }
    }
}
