/*
 * Pairs a display name, empty by default, with a nullable amount that starts unset.
 */
namespace Kiosk.Ui.ViewModel
{
    public class CartTotal
    {
        public string Name { get; set; }
        public decimal? Amount { get; set; }

        public CartTotal()
        {
            Name = string.Empty;
            Amount = null;
        }
    }
}
