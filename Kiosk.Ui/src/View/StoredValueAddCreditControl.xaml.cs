/*
 * Code-behind for a WPF UserControl with no logic of its own beyond InitializeComponent loading
 * its XAML markup.
 */
using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for StoredValueAddCreditControl.xaml
    /// </summary>
    public partial class StoredValueAddCreditControl : UserControl
    {
        public StoredValueAddCreditControl()
        {
            InitializeComponent();
        }
    }
}
