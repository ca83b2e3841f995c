/*
 * Code-behind for the successful checkout receipt view; its constructor only builds the content
 * declared in its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for CheckoutSuccessReceiptControl.xaml
    /// </summary>
    public partial class CheckoutSuccessReceiptControl : UserControl
    {
        public CheckoutSuccessReceiptControl()
        {
            InitializeComponent();
        }
        
    }
}
