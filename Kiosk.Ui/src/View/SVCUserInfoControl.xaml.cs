/*
 * WPF user control whose layout and bindings all live in XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for SVCUserInfoControl.xaml
    /// </summary>
    public partial class SVCUserInfoControl : UserControl
    {
        public SVCUserInfoControl()
        {
            // Loads the markup-declared children; the control stays blank without it.
            InitializeComponent();
        }
    }
}
