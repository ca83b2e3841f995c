/*
 * Code-behind for a WPF user control that, each time it loads, moves focus to its barcode text
 * box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Kiosk.Ui.View
{
    public partial class ManualBarcodeControl : UserControl
    {
        public ManualBarcodeControl()
        {
            InitializeComponent();
            Loaded += (s, e) =>
            {
                FocusManager.SetFocusedElement(this, TbBarcodeString);
            };
        }
    }
}
