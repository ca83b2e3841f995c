/*
 * Listens for magnetic stripe swipes while focused and reports each one through CardSwiped. A
 * stored value card reports its masked track 2 data. Any other card, or a stored value card with
 * no masked track 2, reports an empty string. Focus subscribes to the reader it gets from the
 * device service, and Unfocus removes that subscription from the same reader, so Unfocus should
 * follow a Focus. Each swipe also reports activity to the session service, which refills its idle
 * and session countdowns.
 */
using CreditHandler;
using DeviceService.Devices;
using Kiosk.Database;
using NLog;
using System;
using System.Timers;

namespace SessionService
{
    public class SVCRegistrationActivity : iSVCRegistrationActivity
    {
        private iCreditHandlerService creditHandlerService;
        private DeviceService.iDeviceService deviceService;
        private iSessionService sessionService;
        private iMagneticStripeReader magneticStripeReader;
        Logger logger = LogManager.GetCurrentClassLogger();

        public bool IsFocused { get; private set; }
        public bool IsCompleted { get; set; }
        public bool HasTimer
        {
            get { return true; }
        }
        public event EventHandler<string> CardSwiped;
        public event EventHandler Completed;

        public SVCRegistrationActivity(iSessionService sessionService, DeviceService.iDeviceService deviceService, iCreditHandlerService creditHandlerService)
        {
            this.deviceService = deviceService;
            this.sessionService = sessionService;
            this.creditHandlerService = creditHandlerService;
            // Starts completed, and Focus does not clear this, so SessionService.Complete will not
            // pick this activity as the next focus unless IsCompleted is set to false through its
            // public setter.
            this.IsCompleted = true;
        }

        public void Focus()
        {
            logger.Info("StoredValueCardRegistrationActivity Focus - Subscribe to MSR");
            // A device service is required here: with none, the null-conditional yields a null
            // reader and the subscription on the next line throws.
            magneticStripeReader = deviceService?.GetDevice<iMagneticStripeReader>();
            magneticStripeReader.MagstripeScanned += MagneticStripeReader_MagstripeScanned;
            IsFocused = true;
        }

        public void Unfocus()
        {
            logger.Info("StoredValueCardRegistrationActivity Unfocus - Unsubscribe from MSR");
            IsFocused = false;
            // Detaches from the reader stored by Focus, even if the device service would now
            // return a different one.
            magneticStripeReader.MagstripeScanned -= MagneticStripeReader_MagstripeScanned;
        }

        private void MagneticStripeReader_MagstripeScanned(object sender, CardData e)
        {
            sessionService.ActivityDetected(this, "StoredValueCardRegistrationActivity MagstripeScanned - MSR Test Swipe Read");
            // The return value is not used; the CardType test below reads the card data after this
            // call.
            creditHandlerService.GetCardDataType(e);
            if (e.CardType == CardType.STORED_VALUE)
            {
                if (string.IsNullOrEmpty(e.Track2Masked))
                {
                    logger.Error("StoredValueCardRegistrationActivity MagstripeScanned - Missing Track2 Mask Data - unable to determine card type");
                    // An empty string is how subscribers learn a swipe was rejected, here and for
                    // cards that are not stored value cards.
                    CardSwiped?.Invoke(this, string.Empty);
                    return;
                }

                CardSwiped?.Invoke(this, e.Track2Masked);
                
            }
            else
            {
                logger.Error("StoredValueCardRegistrationActivity MagstripeScanned - Swiped card was not a stored value card");
                CardSwiped?.Invoke(this, string.Empty);
            }
        }

        public void Complete()
        {
            // Only marks completion; it neither unfocuses nor raises Completed.
            IsCompleted = true;
        }
    }
}
