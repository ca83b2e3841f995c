/*
 * Code-behind for the cash checkout view; it only loads the content declared in XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    public partial class CashCheckoutControl : UserControl
    {
        public CashCheckoutControl()
        {
            InitializeComponent();
        }
    }
}
