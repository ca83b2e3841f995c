/*
 * Code-behind for the product removal confirmation view; it only loads the XAML-defined content
 * and adds no behavior.
 */
using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for RemoveProductConfirmationControl.xaml
    /// </summary>
    public partial class RemoveProductConfirmationControl : UserControl
    {
        public RemoveProductConfirmationControl()
        {
            InitializeComponent();
        }
    }
}
