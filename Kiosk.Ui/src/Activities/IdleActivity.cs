/*
 * Handles the kiosk's waiting state. On Focus it empties the shopping cart and listens to the
 * barcode scanner, the card reader, the fingerprint scanner and, when the credit client supports
 * swipes, that client's swipe event. Each input is routed by the credit handler's rules to the
 * stored-value or shopping activity that the session service provides. Completed is then raised so
 * the session can move on. Unfocus detaches the same handlers and marks the activity completed.
 */
using System;
using CreditHandler;
using DeviceService;
using DeviceService.Devices;
using NLog;
using ShoppingCartService;
using SessionService;

namespace Kiosk.Ui.Activities
{
    public class IdleActivity : iIdleActivity, SessionService.iSessionActivity
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private SessionService.iSessionService sessionService;
        private iDeviceService deviceService;
        private iCreditHandlerService creditHandler;
        private iShoppingCartService shoppingCartService;
        private iBarcodeScanner barcodeScanner;
        private iCardReader magneticStripeReader;
        private iFingerprintScanner fingerprintScanner;

        public event EventHandler Completed;
        public bool IsCompleted { get; set; }
        public bool IsFocused { get; private set; }
        public bool HasTimer { get { return false; } }
                
        public IdleActivity(
            SessionService.iSessionService sessionService,
            iDeviceService deviceService,
            iCreditHandlerService creditHandler,
            iShoppingCartService shoppingCartService)
        {
            this.sessionService = sessionService;
            this.deviceService = deviceService;
            this.creditHandler = creditHandler;
            this.shoppingCartService = shoppingCartService;

            // Reports completed until Focus clears the flag.
            IsCompleted = true;
        }

        public void Focus()
        {
            logger.Info("IdleActivity - Attaching BCS/MSR to Idle Activity");
            IsFocused = true;
            IsCompleted = false;

            // if any lingering items are in the ShoppingCart for whatever reason, empty it
            shoppingCartService.EmptyCart();

            barcodeScanner = deviceService.GetDevice<iBarcodeScanner>();
            barcodeScanner.BarcodeScanned += BarcodeScanner_BarcodeScanned;

            magneticStripeReader = deviceService.GetDevice<iCardReader>();
            magneticStripeReader.CardRead += MagneticStripeReader_MagstripeScanned;

            fingerprintScanner = deviceService.GetDevice<iFingerprintScanner>();
            fingerprintScanner.FingerprintScanned += FingerprintScanner_FingerprintScanned;

            // Swipes from the credit client go to the same handler as the card reader, so both
            // sources follow one routing path and are detached together in Unfocus.
            if (creditHandler.Client is iCreditHandlerSwipe)
            {
                ((iCreditHandlerSwipe)creditHandler.Client).CardSwiped += MagneticStripeReader_MagstripeScanned;
            }
        }

        public void Unfocus()
        {
            logger.Info("Detatching BCS/MSR from Idle Activity");
            IsFocused = false;
            IsCompleted = true;
            barcodeScanner.BarcodeScanned -= BarcodeScanner_BarcodeScanned;
            magneticStripeReader.CardRead -= MagneticStripeReader_MagstripeScanned;
            fingerprintScanner.FingerprintScanned -= FingerprintScanner_FingerprintScanned;


            if (creditHandler.Client is iCreditHandlerSwipe)
            {
                ((iCreditHandlerSwipe)creditHandler.Client).CardSwiped -= MagneticStripeReader_MagstripeScanned;                
            }
        }

        private void MagneticStripeReader_MagstripeScanned(object sender, CardData e)
        {
            // Its return value is ignored; the CardType test below reads e only after this call.
            creditHandler.GetCardDataType(e);

            // check to see that the processor is a stored value based processor and move to StoredValue activity
            if (creditHandler.Client.HasAccountManagement() && e.CardType == CardType.StoredValue)
            {
                logger.Info("IdleActivity - MSR Swipe read - Stored Value card swipe");
                // A stored-value card is handed to the stored-value activity. Any other card on a
                // swipe-capable client has its swipe cleared, and on other clients it is simply
                // dropped.
                sessionService.GetActivity<iStoredValueActivity>(true).MagneticStripeReader_MagstripeScanned(this, e);
            }
            else if (creditHandler.Client is iCreditHandlerSwipe)
            {
                ((iCreditHandlerSwipe)creditHandler.Client).ClearCardSwipe();
            }
            
            // follow through if no branch was taken so the cart can empty itself
            Completed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A payment barcode goes to the stored-value activity only when the client has account
        /// management and is otherwise dropped. Any other barcode starts a shopping activity.
        /// Completed is raised in every case.
        /// </summary>
        private void BarcodeScanner_BarcodeScanned(object sender, string barcode)
        {
            // try to determine if the barcode scan was a payment barcode or a product barcode, switch taken depending on type
            if(creditHandler.IsBarcodePayment(barcode))
            {
                // move to StoredValue activity
                if (creditHandler.Client.HasAccountManagement())
                {
                    logger.Info("IdleActivity - Payment Barcode Scan - move to StoredValue");
                    sessionService.GetActivity<iStoredValueActivity>(true).BarcodeScanner_BarcodeScanned(this, barcode);
                }
            }
            else
            {
                // move to Shopping activity
                logger.Info("IdleActivity - Barcode Scan - starting new ShoppingActivity");
                var shoppingActivity = sessionService.GetActivity<iShoppingActivity>(true);
                // The new activity is passed as sender, so the first scan goes through the same
                // product lookup and cart logic as a live scan in the shopping screen.
                shoppingActivity.BarcodeScanner_BarcodeScanned(shoppingActivity, barcode);
            }

            // follow through if no branch was taken so the cart can empty itself
            Completed?.Invoke(this, EventArgs.Empty);
        }

        private void FingerprintScanner_FingerprintScanned(object sender, FingerprintData fingerprintData)
        {
            // Fingerprints are ignored unless the client has account management; only then is
            // Completed raised, so otherwise the idle state stays in place.
            if (creditHandler.Client.HasAccountManagement())
            {
                logger.Info("IdleActivity FingerprintScanned - Fingerprint Scan Detected");
                sessionService.GetActivity<iStoredValueActivity>(true).FingerPrintScanner_FingerPrintScanned(this, fingerprintData);
                
                Completed?.Invoke(this, EventArgs.Empty);
            }
        }
        
        /// <summary>
        /// Only sets the flag; the handlers stay attached until Unfocus.
        /// </summary>
        public void Complete()
        {
            IsCompleted = true;
        }
    }
}
