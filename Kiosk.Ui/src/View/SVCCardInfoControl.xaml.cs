/*
 * WPF user control whose content comes solely from its XAML markup.
 */
using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    public partial class SVCCardInfoControl : UserControl
    {
        public SVCCardInfoControl()
        {
            InitializeComponent();
        }
    }
}
