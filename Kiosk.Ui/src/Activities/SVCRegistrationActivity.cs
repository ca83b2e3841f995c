/*
 * Watches for card swipes while the activity is focused and reports each one through CardSwiped: a
 * stored value card's masked track 2 string, or an empty string for any other card or a card with
 * no masked track 2. Focus gets the card reader from the device service and subscribes to it.
 * Unfocus unsubscribes from that same reader, so Focus must run before Unfocus. On each swipe the
 * session service is told about the activity first, and then the swipe data goes to the credit
 * handler before its CardType is read.
 */
using CreditHandler;
using DeviceService;
using DeviceService.Devices;
using NLog;
using SessionService;
using System;

namespace Kiosk.Ui.Activities
{
    public class SVCRegistrationActivity : iSVCRegistrationActivity
    {
        public event EventHandler<string> CardSwiped;
        public event EventHandler Completed;
        public bool IsCompleted { get; set; }
        public bool IsFocused { get; private set; }

        public bool HasTimer => true;

        #region Activity Specific Logic 

        NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private iCreditHandlerService creditHandlerService;
        private iDeviceService deviceService;
        private iSessionService sessionService;

        private iCardReader magneticStripeReader;

        public SVCRegistrationActivity(iSessionService sessionService, iDeviceService deviceService, iCreditHandlerService creditHandlerService)
        {
            this.deviceService = deviceService;
            this.sessionService = sessionService;
            this.creditHandlerService = creditHandlerService;
            // Starts completed. Only Focus sets it to false, and only Complete sets it back to
            // true.
            this.IsCompleted = true;
        }

        public void Focus()
        {
            logger.Info("StoredValueCardRegistrationActivity Focus - Subscribe to MSR");
            magneticStripeReader = deviceService?.GetDevice<iCardReader>();
            magneticStripeReader.CardRead += MagneticStripeReader_MagstripeScanned;
            this.IsFocused = true;
            this.IsCompleted = false;
        }

        public void Unfocus()
        {
            logger.Info("StoredValueCardRegistrationActivity Unfocus - Unsubscribe from MSR");
            IsFocused = false;
            magneticStripeReader.CardRead -= MagneticStripeReader_MagstripeScanned;
        }

        /// <summary>
        /// Listeners cannot tell a wrong card from a stored value card with no masked track 2,
        /// because both raise CardSwiped with an empty string.
        /// </summary>
        void MagneticStripeReader_MagstripeScanned(object sender, CardData e)
        {
            sessionService.ActivityDetected(this,"StoredValueCardRegistrationActivity MagstripeScanned - MSR Test Swipe Read");

            // This call must come before the CardType check below. Its return value is discarded,
            // so the check reads CardType from the same CardData instance.
            creditHandlerService.GetCardDataType(e);

            if (e.CardType == CardType.StoredValue)
            {
                if (string.IsNullOrEmpty(e.Track2Masked))
                {
                    logger.Error("StoredValueCardRegistrationActivity MagstripeScanned - Missing Track2 Mask Data - unable to determine card type");
                    CardSwiped?.Invoke(this, string.Empty);
                }
                else
                {
                    CardSwiped?.Invoke(this, e.Track2Masked);
                }
            }
            else
            {
                logger.Error("StoredValueCardRegistrationActivity MagstripeScanned - Swiped card was not a stored value card");
                CardSwiped?.Invoke(this, string.Empty);
            }
        }

        public void Complete()
        {
            IsCompleted = true;
        }

        #endregion
    }
}
