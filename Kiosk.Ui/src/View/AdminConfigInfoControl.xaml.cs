using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for AdminConfigInfoControl.xaml
    /// </summary>
    public partial class AdminConfigInfoControl : UserControl
    {
        /// <summary>
        /// Only builds the XAML tree; nothing in this class reads or sets its content.
        /// </summary>
        public AdminConfigInfoControl()
        {
            InitializeComponent();
        }
    }
}
