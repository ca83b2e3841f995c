/*
 * Code-behind for a WPF UserControl whose constructor does nothing but call InitializeComponent to
 * build its XAML layout.
 */
using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for AddCreditProcessingControl.xaml
    /// </summary>
    public partial class AddCreditProcessingControl : UserControl
    {
        public AddCreditProcessingControl()
        {
            InitializeComponent();
        }
    }
}
