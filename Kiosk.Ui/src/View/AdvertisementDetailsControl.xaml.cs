/*
 * Code-behind for a WPF UserControl; all of its content comes from XAML, which the constructor
 * loads through InitializeComponent.
 */
using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for AdvertisementDetailsControl.xaml
    /// </summary>
    public partial class AdvertisementDetailsControl : UserControl
    {
        public AdvertisementDetailsControl()
        {
            InitializeComponent();
        }
    }
}
