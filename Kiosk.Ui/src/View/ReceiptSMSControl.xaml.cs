/*
 * Code-behind for a WPF user control that moves focus to its phone number text box once loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for ReceiptSMSControl.xaml
    /// </summary>
    public partial class ReceiptSMSControl : UserControl
    {
        public ReceiptSMSControl()
        {
            InitializeComponent();
            // The handler runs on every Loaded event, so focus returns each time the control is
            // added back to the tree.
            Loaded += (object o, RoutedEventArgs e) =>
            {
                FocusManager.SetFocusedElement(this, TbCustomerPhoneNumber);
            };
        }
    }
}
