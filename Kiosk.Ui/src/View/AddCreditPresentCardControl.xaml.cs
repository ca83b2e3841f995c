/*
 * Code-behind for a WPF UserControl; its constructor only calls InitializeComponent to load the
 * control's XAML markup.
 */
using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for AddCreditPresentCardControl.xaml
    /// </summary>
    public partial class AddCreditPresentCardControl : UserControl
    {
        public AddCreditPresentCardControl()
        {
            InitializeComponent();
        }
    }
}
