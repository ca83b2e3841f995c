/*
 * Runs the shopping screen of a kiosk session. While focused, it listens to the barcode scanner,
 * the magnetic stripe reader and the fingerprint scanner, and also to the card swipe event of the
 * credit client when that client is CastlesPay. Product barcodes are looked up in the database and
 * added to the cart through the shopping cart service. Payment barcodes, card swipes and
 * identified fingerprints go to the checkout activity when the cart can check out; otherwise they
 * go to the stored value activity, followed by Completed, when the client has account management.
 * Unfocus detaches from the device fields that Focus fills, so Focus must run first.
 */
using System;
using DeviceService;
using DeviceService.Devices;
using Kiosk.Database;
using CreditHandler;
using ShoppingCartService;
using System.Linq;
using NLog;
using FingerprintService;

namespace SessionService
{
    public class ShoppingActivity : iShoppingActivity
    {
        public event EventHandler Completed;
        private iBarcodeScanner barcodeScanner;
        private iMagneticStripeReader magneticStripeReader;
        private iFingerprintScanner fingerPrintScanner;
        private iSessionService sessionService;
        private iCreditHandlerService creditHandler;
        private iDeviceService deviceService;
        private iFingerprintService fingerprintService;
        private iShoppingCartService shoppingCartService;
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Starts true in the constructor, is set false by Focus, and is set true again only by
        /// Complete.
        /// </summary>
        public bool IsCompleted { get; set; }
        public bool IsFocused { get; private set; }
        public bool HasTimer => true;

        public ShoppingActivity(iSessionService sessionService, iDeviceService deviceService, iCreditHandlerService creditHandler, iFingerprintService fingerprintService, iShoppingCartService shoppingCartService)
        {
            this.sessionService = sessionService;
            this.creditHandler = creditHandler;
            this.deviceService = deviceService;
            this.fingerprintService = fingerprintService;
            this.shoppingCartService = shoppingCartService;
            this.IsCompleted = true;
        }

        public void Focus()
        {
            IsFocused = true;
            IsCompleted = false;
            logger.Info("ShoppingActivity Focus - Attaching BCS/MSR/FP");
            // Each device is resolved again on every Focus, so the fields always hold the devices
            // current at the last Focus and are what Unfocus detaches from.
            barcodeScanner = deviceService?.GetDevice<iBarcodeScanner>();
            barcodeScanner.BarcodeScanned += BarcodeScanner_BarcodeScanned;
            magneticStripeReader = deviceService?.GetDevice<iMagneticStripeReader>();
            magneticStripeReader.MagstripeScanned += MagneticStripeReader_MagstripeScanned;
            fingerPrintScanner = deviceService?.GetDevice<iFingerprintScanner>();
            fingerPrintScanner.FingerprintScanned += FingerPrintScanner_FingerPrintScanned;

            // the Castles client raises its own card swipe event, so subscribe to it here as well
            if (this.creditHandler.Client is CastlesPay)
            {
                // The card swipe is routed to the same handler as a physical reader swipe, so both
                // inputs follow identical checkout or account lookup rules.
                var castle = ((CastlesPay)(this.creditHandler.Client));
                castle.CardSwiped += MagneticStripeReader_MagstripeScanned;
            }
        }

        public void Unfocus()
        {
            IsFocused = false;
            logger.Info("ShoppingActivity Unfocus - Detaching BCS/MSR/FP");
            // Removing a handler that was never added is a no-op for C# events, so a repeated
            // Unfocus does not throw once the fields are set.
            barcodeScanner.BarcodeScanned -= BarcodeScanner_BarcodeScanned;
            magneticStripeReader.MagstripeScanned -= MagneticStripeReader_MagstripeScanned;
            fingerPrintScanner.FingerprintScanned -= FingerPrintScanner_FingerPrintScanned;

            if (this.creditHandler.Client is CastlesPay)
            {
                var castle = ((CastlesPay)(this.creditHandler.Client));
                castle.CardSwiped -= MagneticStripeReader_MagstripeScanned;
            }   
        }

        /// <summary>
        /// Routes a swipe by cart state. A checkout-eligible cart hands the card to the checkout
        /// activity and stays on this screen. Otherwise, with account management available, the
        /// card goes to the stored value activity and Completed is raised. With neither, the swipe
        /// only counts as activity and is otherwise ignored.
        /// </summary>
        private void MagneticStripeReader_MagstripeScanned(object sender, CardData e)
        {
            sessionService.ActivityDetected(this, "ShoppingActivity OnActivity - MSR Swipe Read");
            if (shoppingCartService.CanCheckout())
            {
                logger.Warn($"ShoppingActivity - MagneticStripeReader detected card swipe, cart is eligible for checkout");
                sessionService.GetActivity<iCheckoutActivity>(true).MagneticStripeReader_MagstripeScanned(this, e);
            }
            else if (creditHandler.Client.HasAccountManagement())
            {
                logger.Warn($"ShoppingActivity - MagneticStripeReader detected card swipe while unable to checkout - assuming account lookup");
                sessionService.GetActivity<iStoredValueActivity>(true).MagneticStripeReader_MagstripeScanned(this, e);
                // Completed is raised only on the account lookup branch, after the stored value
                // activity has been handed the data.
                this.Completed?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// A product match is checked first, so a code that is both a product and a payment barcode
        /// is always added to the cart. Any exception is logged and swallowed, so a failed scan
        /// never propagates to the scanner's event source.
        /// </summary>
        public void BarcodeScanner_BarcodeScanned(object sender, string barcode)
        {
            sessionService.ActivityDetected(this, $"ShoppingActivity OnActivity - Barcode Scanned");
            try
            {
                var product = GetProductByBarcode(barcode);
                if (product != null)
                {
                    logger.Info($"ShoppingActivity - Product Barcode scanned successfully, {product.Name} - {barcode} @ {product.Price:c}");
                    AddItem(product, barcode);
                }
                else if (creditHandler.IsBarcodePayment(barcode))
                {
                    // A payment barcode with neither checkout eligibility nor account management
                    // falls through both branches and is silently ignored.
                    if (shoppingCartService.CanCheckout())
                    {
                        logger.Info("ShoppingActivity BarcodeScanned - Payment Barcode detected, cart is eligible to checkout");
                        sessionService.GetActivity<iCheckoutActivity>(true).BarcodeScanner_BarcodeScanned(this, barcode);
                    }
                    else if (creditHandler.Client.HasAccountManagement())
                    {
                        logger.Info("ShoppingActivity BarcodeScanned - Payment Barcode scanned while unable to checkout - assuming account lookup");
                        sessionService.GetActivity<iStoredValueActivity>(true).BarcodeScanner_BarcodeScanned(this, barcode);
                        this.Completed?.Invoke(this, EventArgs.Empty);
                    }
                }
                else
                {
                    // An unknown code both raises an InvalidBarcode alert and counts as user
                    // activity for the session.
                    var error = $"ShoppingActivity BarcodeScanned - Invalid Barcode Scanned {barcode}";
                    logger.Warn(error);
                    sessionService.ActivityAlert("InvalidBarcode", error);
                    sessionService.ActivityDetected(this, error);
                }
            }
            catch (Exception exc)
            {
                logger.Error(exc, $"ShoppingActivity BarcodeScanned Error: An unhandled exception occurred while scanning barcodes");
            }
        }

        // fingerprint scanning data
        private void FingerPrintScanner_FingerPrintScanned(object sender, FingerprintData fingerprintData)
        {
            try
            {
                sessionService.ActivityDetected(this, "StoredValueActivity FingerprintScanned");
                logger.Info("StoredValueActivity FingerprintScanned - Fingerprint scanned successfully, performing lookup");
                // The scan is routed only when the fingerprint service returns a match, using the
                // same checkout-then-account-lookup order as card swipes.
                var match = fingerprintService.IdentifyFingerprint(fingerprintData.Fmd);

                if (match != null)
                {
                    if (shoppingCartService.CanCheckout())
                    {
                        logger.Warn($"ShoppingActivity - FingerprintScanned and identified, cart is eligible for checkout");
                        sessionService.GetActivity<iCheckoutActivity>(true).FingerPrintScanner_FingerPrintScanned(this, fingerprintData);
                    }
                    else if (creditHandler.Client.HasAccountManagement())
                    {
                        logger.Warn($"ShoppingActivity - FingerprintScanned while unable to checkout - assuming account lookup");
                        sessionService.GetActivity<iStoredValueActivity>(true).FingerPrintScanner_FingerPrintScanned(this, fingerprintData);
                        this.Completed?.Invoke(this, EventArgs.Empty);
                    }
                }
                else
                {
                    // A failed match is still reported as session activity.
                    sessionService.ActivityDetected(this, "StoredValueActivity - Fingerprint Lookup Failed");
                    logger.Warn("StoredValueActivity FingerprintScanned - FingerprintScanned - Successful scan, lookup, match failed");
                }
            }
            catch (Exception exc)
            {
                logger.Error(exc, "StoredValueActivity FingerprintScanned - An unhandled exception has occurred");
            }
        }

        /// <summary>
        /// Returns null when no product matches or when the query throws, and the caller then
        /// treats the code as a possible payment barcode.
        /// </summary>
        public Product GetProductByBarcode(string barcode)
        {
            Product product = null;
            try
            {
                using (var db = new EfDbContext())
                {
                    // The first Where is a substring test run by the database to narrow
                    // candidates. ToList brings them into memory, where the comma-separated list,
                    // with spaces removed, is split and matched exactly. Example: Barcodes "123,
                    // 4567" matches "456" in the database, but splits into "123" and "4567", so no
                    // product is returned.
                    product = db.Products.Where(p => p.Barcodes.Contains(barcode)).ToList()
                                .Where(p => p.Barcodes.Replace(" ", string.Empty).Split(',').Contains(barcode)).FirstOrDefault();
                }
            }
            catch (Exception exc)
            {
                logger.Error(exc, "ShoppingActivity GetProductByBarcode - An unhandled exception has occurred");
            }
            return product;
        }

        public void AddItem(Product product, string scannedBarcode = null)
        {
            sessionService.ActivityDetected(this, $"ShoppingActivity AddItem - Added item ({product?.Name} x 1) to Cart");
            // A temperature-locked product raises a ProductTempLocked alert and removes every unit
            // of that product already in the cart, instead of adding one.
            if (product.TempLock)
            {
                var alert = $"ShoppingActivity ProductTempLocked - Temperature Lock detected on {product.Name} ({product.Area}), cannot add to cart.";
                sessionService.ActivityAlert("ProductTempLocked", alert);
                logger.Error(alert);
                this.shoppingCartService.RemoveAllItem(product);
                return;
            }

            // The scanned barcode, null when called without one, is passed on with the product.
            this.shoppingCartService.AddItem(product, scannedBarcode);
        }

        public void RemoveItem(Product product)
        {
            sessionService.ActivityDetected(this, $"ShoppingActivity RemoveItem - Removed Product ({product?.Name} x 1) from cart");
            this.shoppingCartService.RemoveItem(product);
        }

        /// <summary>
        /// Empties the cart directly on the service's ShoppingCart, then marks the activity
        /// finished for the next Focus.
        /// </summary>
        public void Complete()
        {
            this.shoppingCartService.ShoppingCart.Clear();
            this.IsCompleted = true;
        }
    }
}
