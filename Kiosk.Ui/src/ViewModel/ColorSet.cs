/*
 * Holds a pair of mutable WPF solid brushes, primary and secondary.
 */
using System.Windows.Media;

namespace Kiosk.Ui.ViewModel
{
    public class ColorSet
    {
        public SolidColorBrush Primary { get; set; }
        public SolidColorBrush Secondary { get; set; }
    }
}
