/*
 * Code-behind for a WPF UserControl; its constructor just calls InitializeComponent to build the
 * elements declared in XAML.
 */
using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for RestartConfirmationControl.xaml
    /// </summary>
    public partial class RestartConfirmationControl : UserControl
    {
        public RestartConfirmationControl()
        {
            InitializeComponent();
        }
    }
}
