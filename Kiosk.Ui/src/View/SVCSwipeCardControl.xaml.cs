/*
 * WPF user control with no logic of its own beyond its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for SVCSwipeCardControl.xaml
    /// </summary>
    public partial class SVCSwipeCardControl : UserControl
    {
        public SVCSwipeCardControl()
        {
            // Creates the XAML-declared elements; skipping it leaves the control empty.
            InitializeComponent();
        }
    }
}
