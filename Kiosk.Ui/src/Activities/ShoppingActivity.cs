/*
 * Runs the shopping state. While focused, it adds scanned products to the cart and routes card
 * swipes, payment barcodes and identified fingerprints. They go to checkout when the cart can
 * check out, or else to the stored-value activity when the credit client has account management.
 * Focus subscribes to the barcode scanner, card reader, fingerprint scanner and the credit
 * client's swipe event, and starts EMV when the reader supports it; Unfocus undoes each of these.
 * Card read errors are re-raised through CardReadError, and Complete empties the cart before
 * setting the completed flag.
 */
using System;
using CreditHandler;
using Kiosk.Database;
using FingerprintService;
using DeviceService;
using DeviceService.Devices;
using NLog;
using ShoppingCartService;
using SessionService;
using System.Linq;

namespace Kiosk.Ui.Activities
{
    public class ShoppingActivity : iShoppingActivity, SessionService.iSessionActivity
    {
        private iBarcodeScanner barcodeScanner;
        private iCardReader magneticStripeReader;
        private iFingerprintScanner fingerPrintScanner;

        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private SessionService.iSessionService sessionService;
        private iCreditHandlerService creditHandler;
        private iDeviceService deviceService;
        private iFingerprintService fingerprintService;
        private iShoppingCartService shoppingCartService;
        
        public event EventHandler Completed;
        public event EventHandler<CardReadErrorTypes> CardReadError;

        public bool IsCompleted { get; set; }
        public bool IsFocused { get; private set; }
        /// <summary>
        /// Unlike the other activities shown, this one reports that it has a timer.
        /// </summary>
        public bool HasTimer { get { return true; } }
        
        public ShoppingActivity(
            SessionService.iSessionService sessionService,
            iDeviceService deviceService,
            iCreditHandlerService creditHandler,
            iFingerprintService fingerprintService,
            iShoppingCartService shoppingCartService)
        {
            this.sessionService = sessionService;
            this.creditHandler = creditHandler;
            this.deviceService = deviceService;
            this.fingerprintService = fingerprintService;
            this.shoppingCartService = shoppingCartService;

            // Starts out completed until Focus clears the flag.
            IsCompleted = true;
        }

        public void Focus()
        {
            IsFocused = true;
            IsCompleted = false;

            logger.Info("ShoppingActivity Focus - Attaching BCS/MSR/FP");
            barcodeScanner = deviceService?.GetDevice<iBarcodeScanner>();
            barcodeScanner.BarcodeScanned += BarcodeScanner_BarcodeScanned;

            magneticStripeReader = deviceService?.GetDevice<iCardReader>();            
            magneticStripeReader.CardRead += MagneticStripeReader_MagstripeScanned;
            magneticStripeReader.CardReadError += MagneticStripeReader_CardReadError;            

            fingerPrintScanner = deviceService?.GetDevice<iFingerprintScanner>();
            fingerPrintScanner.FingerprintScanned += FingerPrintScanner_FingerPrintScanned;
            
            if (creditHandler.Client is iCreditHandlerSwipe)
            {
                ((iCreditHandlerSwipe)creditHandler.Client).CardSwiped += MagneticStripeReader_MagstripeScanned;
            }

            // EMV reading is started only for readers that also implement iEmvReader, and Unfocus
            // stops it for the same readers.
            if (magneticStripeReader is iEmvReader)
            {
                ((iEmvReader)magneticStripeReader).StartEmv();
            }
        }

        /// <summary>
        /// Re-raises the reader's error with this activity as sender, so listeners on the activity
        /// need not know the device.
        /// </summary>
        private void MagneticStripeReader_CardReadError(object sender, CardReadErrorTypes e)
        {            
            CardReadError?.Invoke(this, e);
        }

        public void Unfocus()
        {
            IsFocused = false;
            logger.Info("ShoppingActivity Unfocus - Detaching BCS/MSR/FP");
            barcodeScanner.BarcodeScanned -= BarcodeScanner_BarcodeScanned;
            magneticStripeReader.CardRead -= MagneticStripeReader_MagstripeScanned;
            magneticStripeReader.CardReadError -= MagneticStripeReader_CardReadError;
            
            fingerPrintScanner.FingerprintScanned -= FingerPrintScanner_FingerPrintScanned;

            if (magneticStripeReader is iEmvReader)
            {
                ((iEmvReader)magneticStripeReader).StopEmv();
            }            
            
            if (creditHandler.Client is iCreditHandlerSwipe)
            {
                ((iCreditHandlerSwipe)creditHandler.Client).CardSwiped -= MagneticStripeReader_MagstripeScanned;
            }
        }

        /// <summary>
        /// Checkout takes the swipe whenever the cart can check out. Otherwise a client with
        /// account management sends it to the stored-value activity and raises Completed. Otherwise
        /// a swipe-capable client clears the swipe and the cart is kept.
        /// </summary>
        private void MagneticStripeReader_MagstripeScanned(object sender, CardData e)
        {
            sessionService.ActivityDetected(this, "ShoppingActivity OnActivity - MSR Swipe Read");

            // if it's swiped when there are items in the cart,
            // move to the checkout flow
            if (shoppingCartService.CanCheckout())
            {
                logger.Warn("ShoppingActivity - MagneticStripeReader detected card swipe, cart is eligible for checkout");
                sessionService.GetActivity<iCheckoutActivity>(true).MagneticStripeReader_MagstripeScanned(this, e);
            }
            // otherwise, if cart is blank and the processor is stored value based - move to StoredValue profile lookup
            else if(creditHandler.Client.HasAccountManagement())
            {
                logger.Warn("ShoppingActivity - MagneticStripeReader detected card swipe while unable to checkout - assuming account lookup");
                sessionService.GetActivity<iStoredValueActivity>(true).MagneticStripeReader_MagstripeScanned(this, e);

                Completed?.Invoke(this, EventArgs.Empty);
            }
            // otherwise if not stored value or otherwise eligible for checkout clear it
            else if (creditHandler.Client is iCreditHandlerSwipe)
            {
                ((iCreditHandlerSwipe)creditHandler.Client).ClearCardSwipe();
            }
        }

        /// <summary>
        /// Public so that the idle activity can feed the scan that started shopping into this
        /// activity.
        /// </summary>
        public void BarcodeScanner_BarcodeScanned(object sender, string barcode)
        {
            sessionService.ActivityDetected(this, "ShoppingActivity OnActivity - Barcode Scanned");

            try
            {
                // check if the barcode is a product
                var productLookup = GetProductByBarcode(barcode);

                // Product lookup comes first, so a code that is both a product barcode and a
                // payment barcode is treated as a product.
                if (productLookup != null)
                {
                    logger.Info($"ShoppingActivity - Product Barcode scanned successfully, {productLookup.Name} - {barcode} @ {productLookup.Price.ToString("c")}");
                    AddItem(productLookup, barcode);
                }
                // check if the barcode is a payment barcode
                else if (creditHandler.IsBarcodePayment(barcode))
                {
                    // A payment barcode with an empty cart and no account management falls through
                    // both branches and is dropped without an alert.
                    if (shoppingCartService.CanCheckout()) //cart must not be empty to checkout
                    {
                        logger.Info("ShoppingActivity BarcodeScanned - Payment Barcode detected, cart is eligible to checkout");
                        sessionService.GetActivity<iCheckoutActivity>(true).BarcodeScanner_BarcodeScanned(this, barcode);
                    }
                    else if (creditHandler.Client.HasAccountManagement()) // otherwise if cart is empty, move directly to stored value lookup flow
                    {
                        logger.Info("ShoppingActivity BarcodeScanned - Payment Barcode scanned while unable to checkout - assuming account lookup");
                        sessionService.GetActivity<iStoredValueActivity>(true).BarcodeScanner_BarcodeScanned(this, barcode);

                        Completed?.Invoke(this, EventArgs.Empty);
                    }
                }
                // otherwise mark it as an invalid barcode scan and throw the alert
                else
                {
                    // The same message is logged, raised as an InvalidBarcode alert and reported
                    // as session activity.
                    var logMessage = $"ShoppingActivity BarcodeScanned - Invalid Barcode Scanned {barcode}";
                    logger.Warn(logMessage);
                    sessionService.ActivityAlert("InvalidBarcode", logMessage);
                    sessionService.ActivityDetected(this, logMessage);
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed so a failed scan does not propagate back
                // into the scanner's event raising.
                logger.Error(e, "ShoppingActivity BarcodeScanned Error: An unhandled exception occurred while scanning barcodes");
            }   
        }

        private void FingerPrintScanner_FingerPrintScanned(object sender, FingerprintData fingerprintData)
        {
            try
            {
                sessionService.ActivityDetected(this, "StoredValueActivity FingerprintScanned");
                logger.Info("StoredValueActivity FingerprintScanned - Fingerprint scanned successfully, performing lookup");

                // attempt to identify fingerprint to matching stored fingerprint
                if (fingerprintService.IdentifyFingerprint(fingerprintData.Fmd) != null)
                {
                    // A match alone is not enough: with a cart that cannot check out and no
                    // account management, the identified fingerprint is dropped.
                    if (shoppingCartService.CanCheckout()) //if fingerprint was identified and the cart isn't empty move to checkout activity
                    {
                        logger.Warn("ShoppingActivity - FingerprintScanned and identified, cart is eligible for checkout");
                        sessionService.GetActivity<iCheckoutActivity>(true).FingerPrintScanner_FingerPrintScanned(this, fingerprintData);
                    }
                    else if (creditHandler.Client.HasAccountManagement()) //otherwise normal flow - move directly to stored value activity
                    {
                        logger.Warn("ShoppingActivity - FingerprintScanned while unable to checkout - assuming account lookup");
                        sessionService.GetActivity<iStoredValueActivity>(true).FingerPrintScanner_FingerPrintScanned(this, fingerprintData);

                        Completed?.Invoke(this, EventArgs.Empty);
                    }
                }
                else
                {
                    // A failed match is reported as session activity and logged, and the cart is
                    // left unchanged.
                    sessionService.ActivityDetected(this, "StoredValueActivity - Fingerprint Lookup Failed");
                    logger.Warn("StoredValueActivity FingerprintScanned - FingerprintScanned - Successful scan, lookup, match failed");
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "StoredValueActivity FingerprintScanned - An unhandled exception has occurred");
            }
        }

        /// <summary>
        /// Barcodes holds a comma-separated list. The database query keeps rows whose text contains
        /// the scan, and the in-memory step then removes spaces, splits and requires an exact
        /// entry. For "123, 4567" and a scan of "456", the first filter matches but the split gives
        /// "123" and "4567", so the result is null. Null is also returned after any exception.
        /// </summary>
        public Product GetProductByBarcode(string barcode)
        {
            Product productReturnValue = null;

            try
            {
                using (var db = new EfDbContext())
                {
                    // ToList ends the database query, so the split and exact comparison run in
                    // memory on the candidates only.
                    productReturnValue = db.Products.Where(p => p.Barcodes.Contains(barcode)).ToList().Where(p => p.Barcodes.Replace(" ", string.Empty).Split(',').Contains(barcode)).FirstOrDefault();
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "ShoppingActivity GetProductByBarcode - An unhandled exception has occurred");
            }

            return productReturnValue;
        }

        /// <summary>
        /// A temperature-locked product is never added: every instance of it already in the cart is
        /// removed and a ProductTempLocked alert is raised.
        /// </summary>
        public void AddItem(Product product, string scannedBarcode = null)
        {
            // This activity record is written before the lock check, so it appears even when the
            // item is rejected.
            sessionService.ActivityDetected(this, $"ShoppingActivity AddItem - Added item ({product?.Name} x 1) to Cart");

            // if for some reason the temp lock is triggered on the item add request to the cart, remove all instances
            // of the item and log
            if (product.TempLock)
            {
                var logMessage = $"ShoppingActivity ProductTempLocked - Temperature Lock detected on {product.Name} ({product.Area}), cannot add to cart.";

                sessionService.ActivityAlert("ProductTempLocked", logMessage);
                logger.Error(logMessage);
                shoppingCartService.RemoveAllItem(product);
                return;
            }

            shoppingCartService.AddItem(product, scannedBarcode);
        }

        /// <summary>
        /// Emptying the cart here means that completing the shopping activity always discards items
        /// not yet paid for.
        /// </summary>
        public void Complete()
        {
            shoppingCartService.EmptyCart();
            IsCompleted = true;
        }
    }
}
