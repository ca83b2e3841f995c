/*
 * Numbers payment methods; UNKNOWN is 0, the default for unassigned values.
 */
namespace Kiosk.Database
{
    public enum PaymentType
    {
        UNKNOWN = 0,
        STORED_VALUE = 1,
        CREDIT_CARD = 2,
        CASH = 3,
        BADGE = 4
    }
}
