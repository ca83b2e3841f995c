/*
 * Code-behind that only loads the control's XAML content through InitializeComponent and holds no
 * logic or state.
 */
namespace Kiosk.Ui.View
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for FingerprintScanInvalidControl
    /// </summary>
    public partial class FingerprintScanInvalidControl : UserControl
    {
        public FingerprintScanInvalidControl()
        {
            this.InitializeComponent();
        }
    }
}
