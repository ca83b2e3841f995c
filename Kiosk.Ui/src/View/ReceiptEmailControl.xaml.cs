/*
 * Code-behind for the receipt email view: it builds the XAML-defined content and focuses the
 * customer email box once loaded.
 */
using Kiosk.Ui.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for ReceiptEmailControl.xaml
    /// </summary>
    public partial class ReceiptEmailControl : UserControl
    {
        public ReceiptEmailControl()
        {
            InitializeComponent();

            // Focus is set in Loaded, after the control has joined the visual tree.
            Loaded += (o, e) =>
            {
                FocusManager.SetFocusedElement(this, this.TbCustomerEmail);
            };
        }
    }
}
