/*
 * Code-behind for the test report view; once the control has loaded, it makes the email address
 * box the focused element.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for AdminSendTestsReportControl.xaml
    /// </summary>
    public partial class AdminSendTestsReportControl : UserControl
    {
        public AdminSendTestsReportControl()
        {
            InitializeComponent();
            Loaded += (s, e) => FocusManager.SetFocusedElement(this, tbEmailAddress);
        }
    }
}
