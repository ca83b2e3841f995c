/*
 * Pairs a primary and a secondary solid color brush, with no logic.
 */
using System.Windows.Media;

namespace Kiosk.Ui.Model
{
    public class ColorSet
    {
        public SolidColorBrush Primary { get; set; }
        public SolidColorBrush Secondary { get; set; }
    }
}
