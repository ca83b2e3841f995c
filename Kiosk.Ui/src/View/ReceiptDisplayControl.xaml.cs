using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for ReceiptDisplayControl.xaml
    /// </summary>
    public partial class ReceiptDisplayControl : UserControl
    {
        public ReceiptDisplayControl()
        {
            // Builds the receipt view from its XAML; the control has no code-behind logic.
            InitializeComponent();
        }
    }
}
