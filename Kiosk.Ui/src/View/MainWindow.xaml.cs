using Kiosk.Ui.Helpers;
using Kiosk.Ui.ViewModel;
using SessionService;
using System.Windows;
using UCBMonitorService;
using WPFTabTip;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            // Binding by type makes every TextBox and PasswordBox in the app raise the touch
            // keyboard on focus.
            TabTipAutomation.BindTo<System.Windows.Controls.TextBox>(); //can replace with particular textbox
            TabTipAutomation.BindTo<System.Windows.Controls.PasswordBox>(); //can replace with particular passwordbox
            // Shows the touch keyboard even when a hardware keyboard is attached.
            TabTipAutomation.IgnoreHardwareKeyboard = HardwareKeyboardIgnoreOptions.IgnoreAll;       // Before v.2.3 IgnoreHardware = true
        }

        private void MainWindowLoaded(object sender, RoutedEventArgs e)
        {
            // Takes focus once loaded so keyboard input reaches the window.
            this.Focus();
        }

        /// <summary>
        /// non-fullscreen for dubugging purposes
        /// </summary>
		[System.Diagnostics.Conditional("DEBUG")]
        private void DebugSizing()
        {
            // Only compiled into DEBUG builds, so release builds keep the full-screen topmost
            // settings.
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            Topmost = false;
        }

    }
}
