/*
 * Code-behind for the horizontal hot button control; it only loads its XAML layout and adds no
 * behavior.
 */
using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for HorizontalHotButtonControl.xaml
    /// </summary>
    public partial class HorizontalHotButtonControl : UserControl
    {

        public HorizontalHotButtonControl()
        {
            InitializeComponent();
        }
    }
}
