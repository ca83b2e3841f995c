/*
 * Code-behind for the card registration view; its constructor only loads the control's XAML
 * through InitializeComponent.
 */
namespace Kiosk.Ui.View
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for SVCRegistrationControl.xaml
    /// </summary>
    public partial class SVCRegistrationControl : UserControl
    {
        public SVCRegistrationControl()
        {
            InitializeComponent();
        }
    }
}
