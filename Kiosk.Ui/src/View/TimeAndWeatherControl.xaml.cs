using System.Windows.Controls;

namespace Kiosk.Ui.View
{
    /// <summary>
    /// Interaction logic for TimeAndWeatherControl.xaml
    /// </summary>
    public partial class TimeAndWeatherControl : UserControl
    {
        /// <summary>
        /// Only builds the XAML tree; the temperature block is set from XAML.
        /// </summary>
        public TimeAndWeatherControl()
        {
            InitializeComponent();
        }
    }
}
