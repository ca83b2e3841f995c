/*
 * Code-behind for a WPF user control; everything it shows is defined in its paired XAML markup.
 */
using Kiosk.Ui.Helpers;
using Kiosk.Ui.ViewModel;
using NLog;
using System.Windows;
using System.Windows.Controls;
using UCBMonitorService;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for MainMenuControl.xaml
    /// </summary>
    public partial class MainMenuControl : UserControl
    {
        public MainMenuControl()
        {
            // Builds the element tree declared in XAML.
            InitializeComponent();
        }
    }
}
