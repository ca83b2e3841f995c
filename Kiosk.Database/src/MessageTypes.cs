/*
 * Numbers message kinds from 1; a zero value matches no member.
 */
namespace Kiosk.Database
{
    public enum MessageTypes
    {
        EQUIPMENTALERT = 1,
        EMAIL = 2,
        Successful_Sales = 3,
        Failed_Sales = 4,
        Events = 5,
        RECEIPTEMAIL = 6,
        RECEIPTSMS = 7
    }
}
