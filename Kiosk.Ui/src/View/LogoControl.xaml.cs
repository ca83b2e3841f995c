using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for LogoControl.xaml
    /// </summary>
    public partial class LogoControl : UserControl
    {
        /// <summary>
        /// Holds no logic of its own; the markup loaded by InitializeComponent supplies the logo
        /// content.
        /// </summary>
        public LogoControl()
        {
            InitializeComponent();
        }
    }
}
