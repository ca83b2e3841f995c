/*
 * Turns a hot button's glyph name into a WPF Image showing the matching PNG from the
 * Images/Glyphicons folder. GetGlypiconImage checks the name against GlyphiconNames before
 * building any URI, so only listed names ever load a file.
 */
using Kiosk.Database;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Kiosk.Ui.Helpers
{
    public static class HotButtonExtension
    {
        /// <summary>
        /// Entries must match the PNG file names under Images/Glyphicons. Only listed names get an
        /// image.
        /// </summary>
        public static List<string> GlyphiconNames = new List<string>
        {
            "Apple",
            "Banana",
            "Bottle",
            "Bread",
            "Candybar1",
            "Candybar2",
            "Cheese",
            "Cheese2",
            "Cheeseburger",
            "Chicken",
            "Crackers",
            "Croissant",
            "Cupcake",
            "Cupcake2",
            "Cupcake3",
            "Donut",
            "Eggs",
            "Fries",
            "HotBeverageLG",
            "HotBeverageMED",
            "HotBeverageSM",
            "HotCoffee",
            "Hotdog",
            "HotMeal",
            "HotTea",
            "IceCream",
            "Milk",
            "Noodles",
            "Orange",
            "Pasta",
            "Pizza",
            "PizzaSlice",
            "PizzaWithSlice",
            "Popsicle",
            "RXBottle",
            "Soda",
            "Soup",
            "Sushi"
        };

        /// <summary>
        /// Returns null when the name is not listed. The match is case-sensitive.
        /// </summary>
        public static Image GetGlypiconImage(this HotButton hotButton)
        {
            Image hotButtonImage = null;
            // A null GlyphiconName matches no entry, so it also yields null instead of throwing.
            if (GlyphiconNames.Contains(hotButton.GlyphiconName))
            {
                // The name goes into the path unchanged, so "Apple" loads
                // ../Images/Glyphicons/Apple.png.
                ImageSource image = new BitmapImage(new System.Uri($"../Images/Glyphicons/{hotButton.GlyphiconName}.png", System.UriKind.Relative));
                // Uniform stretch scales the glyph to fit its container while keeping the aspect
                // ratio.
                hotButtonImage = new Image { Source = image, Stretch = Stretch.Uniform };
            }
            return hotButtonImage;
        }
    }
}
