/*
 * Memberless class whose type alone is the whole message.
 */
namespace Kiosk.Ui.Model
{
    public class ShoppingCartCancelledMessage
    {
    }
}
