using DeviceService.Devices;
using Kiosk.Configuration;
using NLog;

namespace CreditHandler
{
    /// <summary>
    /// The Lynk card-swipe terminal: a Castles terminal whose checkout starts from the card swipe.
    /// A loyalty barcode scanned before the swipe is kept for that checkout.
    /// </summary>
    public class Swipe : CastlesPay, iCreditHandlerSwipe
    {
        private static readonly Logger swipeLogger = LogManager.GetCurrentClassLogger();

        public string LoyaltyBarcode { get; private set; }

        public Swipe(iCastlesTerminal castlesTerminal, iCreditHandlerService creditHandlerService, Heartland heartland, KioskConfiguration kioskConfiguration)
            : base(castlesTerminal, creditHandlerService, heartland, kioskConfiguration)
        {
        }

        public void SendLoyaltyBarcode(string barcode)
        {
            swipeLogger.Info("Swipe - loyalty barcode kept for the next card swipe");
            LoyaltyBarcode = barcode;
        }
    }
}
