/*
 * WPF user control whose code-behind only loads its XAML-defined content through
 * InitializeComponent in the constructor.
 */
using System.Windows;
using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for AdminKioskUpdatingControl.xaml
    /// </summary>
    public partial class AdminKioskUpdatingControl : UserControl
    {
        public AdminKioskUpdatingControl()
        {
            InitializeComponent();
        }
    }
}
