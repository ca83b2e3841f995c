/*
 * WPF user control whose code-behind only loads its paired XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for SVCConfirmationControl.xaml
    /// </summary>
    public partial class SVCConfirmationControl : UserControl
    {
        public SVCConfirmationControl()
        {
            // Without this call the control would display nothing.
            InitializeComponent();
        }
    }
}
