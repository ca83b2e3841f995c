/*
 * Runs the card, barcode and fingerprint checkout step of a kiosk visit: while focused it listens
 * to the barcode scanner, card reader, fingerprint scanner and, when the credit client supports
 * it, swipes routed through that client. The first accepted input fills in the Transaction, blocks
 * further input and calls Checkout, which builds the Sale, applies tiered pricing and waits up to
 * 10 seconds for a CheckoutSuccess subscriber before submitting to the credit handler. The outcome
 * comes back through the Transaction's PropertyChanged Status changes, or through
 * SetTransactionTimedOut or SetOffline, and ends by raising Completed. Complete must then be
 * called to reset for the next purchase.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DeviceService;
using FingerprintService;
using Kiosk.Database;
using DeviceService.Devices;
using NLog;
using SessionService;
using ShoppingCartService;
using UdpMessageService;
using CreditHandler;
using System.Threading;
using ConfigurationService;

namespace Kiosk.Ui.Activities
{
    /// <summary>
    /// Defines the <see cref="CheckoutActivity" />
    /// </summary>
    public class CheckoutActivity : iCheckoutActivity
    {
        #region Fields

        /// <summary>
        /// Defines the ACTIVITY_NAME
        /// </summary>
        private const string ACTIVITY_NAME = "CheckoutActivity";

        /// <summary>
        /// Defines the logger
        /// </summary>
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Defines the canCheckout
        /// </summary>
        private bool canCheckout;

        /// <summary>
        /// Defines the barcodeScanner
        /// </summary>
        private iBarcodeScanner barcodeScanner;

        /// <summary>
        /// Defines the magneticStripeReader
        /// </summary>
        private iCardReader magneticStripeReader;

        /// <summary>
        /// Defines the fingerprintScanner
        /// </summary>
        private iFingerprintScanner fingerprintScanner;

        /// <summary>
        /// Defines the sessionService
        /// </summary>
        private iSessionService sessionService;

        /// <summary>
        /// Defines the creditHandler
        /// </summary>
        private iCreditHandlerService creditHandler;

        /// <summary>
        /// Defines the deviceService
        /// </summary>
        private iDeviceService deviceService;

        /// <summary>
        /// Defines the fingerprintService
        /// </summary>
        private iFingerprintService fingerprintService;

        /// <summary>
        /// Defines the shoppingCartService
        /// </summary>
        private iShoppingCartService shoppingCartService;

        /// <summary>
        /// Defines the udpMessageService
        /// </summary>
        private iUdpMessageService udpMessageService;

        /// <summary>
        /// Passed to Transaction.ApplyTieredPricing in Checkout.
        /// </summary>
        private iConfigurationService configurationService;
        #endregion

        /// <summary>
        /// Defines the CardReadError
        /// </summary>
        public event EventHandler<CardReadErrorTypes> CardReadError;

        /// <summary>
        /// Defines the Completed
        /// </summary>
        public event EventHandler Completed;

        #region Properties

        /// <summary>
        /// Gets or sets the Transaction
        /// </summary>
        public TransactionDto Transaction { get; set; }

        /// <summary>
        /// Gets a value indicating whether IsFocused
        /// </summary>
        public bool IsFocused { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether IsCompleted
        /// </summary>
        public bool IsCompleted { get; set; }

        /// <summary>
        /// Starts unsignaled. Checkout resets it and waits on it. The CheckoutSuccess add accessor
        /// signals it, so a subscriber added during the wait releases Checkout early.
        /// </summary>
        private AutoResetEvent listenerRegister;
        /// <summary>
        /// Checkout sets this to true and a new CheckoutSuccess subscriber sets it to false. If it
        /// is still true after the wait, nothing subscribed within the 10 seconds and an error is
        /// logged.
        /// </summary>
        private bool listenerTimeout;

        /// <summary>
        /// Gets a value indicating whether HasTimer
        /// </summary>
        public bool HasTimer { get { return true; } }

        #endregion

        #region Events

        /// <summary>
        /// Defines the CheckoutFailed
        /// </summary>
        public event EventHandler<TransactionDto> CheckoutFailed;

        /// <summary>
        /// Held by both CheckoutSuccess accessors, so changing the subscriber list, clearing
        /// listenerTimeout and signaling listenerRegister happen as one step relative to each
        /// other.
        /// </summary>
        private readonly object checkoutLock = new object();

        /// <summary>
        /// Defines the CheckoutSuccess
        /// </summary>
        public event EventHandler<TransactionDto> CheckoutSuccess
        {
            // Each added subscriber also releases a waiting Checkout. Checkout calls Reset before
            // it waits, so only a subscription made after that Reset shortens the wait. For
            // example, a subscriber added 2 seconds into Checkout ends the wait at 2 seconds
            // instead of 10.
            add
            {
                lock (checkoutLock)
                {
                    checkoutSuccess += value;
                    // Cleared before Set so that Checkout, once woken, reads false and logs no
                    // timeout.
                    listenerTimeout = false;
                    listenerRegister.Set();
                }
            }
            // Removing a subscriber only updates the list. It does not touch the flag or the wait
            // handle.
            remove
            {
                lock (checkoutLock)
                {
                    checkoutSuccess -= value;
                }
            }
        }

        /// <summary>
        /// Defines the checkoutSuccess
        /// </summary>
        private event EventHandler<TransactionDto> checkoutSuccess;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="CheckoutActivity"/> class.
        /// </summary>
        /// <param name="sessionService">The sessionService<see cref="iSessionService"/></param>
        /// <param name="deviceService">The deviceService<see cref="iDeviceService"/></param>
        /// <param name="creditHandler">The creditHandler<see cref="iCreditHandlerService"/></param>
        /// <param name="fingerprintService">The fingerprintService<see cref="iFingerprintService"/></param>
        /// <param name="shoppingCartService">The shoppingCartService<see cref="iShoppingCartService"/></param>
        /// <param name="udpMessageService">The udpMessageService<see cref="iUdpMessageService"/></param>
        public CheckoutActivity(iSessionService sessionService,
            iDeviceService deviceService,
            iCreditHandlerService creditHandler,
            iFingerprintService fingerprintService,
            iShoppingCartService shoppingCartService,
            iUdpMessageService udpMessageService,
            iConfigurationService configurationService)
        {
            // Devices are not fetched here. Focus fetches them each time, so the activity uses
            // whatever devices deviceService returns at focus time.
            this.sessionService = sessionService;
            this.creditHandler = creditHandler;
            this.deviceService = deviceService;
            this.fingerprintService = fingerprintService;
            this.shoppingCartService = shoppingCartService;
            this.udpMessageService = udpMessageService;
            this.configurationService = configurationService;

            // The activity starts idle and able to accept a payment input. Complete later restores
            // this same state.
            canCheckout = true;
            IsCompleted = true;
            // Starts with a fresh authorization-purchase transaction. Complete replaces it the
            // same way after each checkout.
            Transaction = new TransactionDto() { TransactionType = TransactionType.AUTH_PURCHASE };
            listenerRegister = new AutoResetEvent(false);
            listenerTimeout = false;
        }

        /// <summary>
        /// The Focus
        /// </summary>
        public void Focus()
        {
            // Focus and Unfocus must be paired. C# events keep duplicate subscriptions, so a
            // second Focus without Unfocus would run each handler twice for one scan.
            logger.Info("CheckoutActivity Focus - Attaching BCS/MSR/FP");

            IsFocused = true;
            IsCompleted = false;

            barcodeScanner = deviceService.GetDevice<iBarcodeScanner>();
            barcodeScanner.BarcodeScanned += BarcodeScanner_BarcodeScanned;

            magneticStripeReader = deviceService?.GetDevice<iCardReader>();
            magneticStripeReader.CardRead += MagneticStripeReader_MagstripeScanned;
            magneticStripeReader.CardReadError += MagneticStripeReader_CardReadError;
            // EMV is started only when the card reader also implements iEmvReader. Unfocus calls
            // StopEmv under the same test.
            if (magneticStripeReader is iEmvReader)
            {
                ((iEmvReader)magneticStripeReader).StartEmv();
            }

            // Fingerprint scans go to the same canCheckout-guarded flow as swipes and barcodes.
            fingerprintScanner = deviceService?.GetDevice<iFingerprintScanner>();
            fingerprintScanner.FingerprintScanned += FingerPrintScanner_FingerPrintScanned;

            // Support reading moneris swipes in the virtual keyboard on card failover scenarios
            if (creditHandler.Client is iCreditHandlerSwipe)
            {
                ((iCreditHandlerSwipe)creditHandler.Client).CardSwiped += MagneticStripeReader_MagstripeScanned;
            }
        }

        /// <summary>
        /// The MagneticStripeReader_CardReadError
        /// </summary>
        /// <param name="sender">The sender<see cref="object"/></param>
        /// <param name="e">The e<see cref="CardReadErrorTypes"/></param>
        private void MagneticStripeReader_CardReadError(object sender, CardReadErrorTypes e)
        {
            // A read error is forwarded to listeners and then ends the activity through Completed,
            // without a checkout attempt. canCheckout is left unchanged.
            CardReadError?.Invoke(this, e);
            Completed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The Unfocus
        /// </summary>
        public void Unfocus()
        {
            logger.Info("CheckoutActivity Unfocus - Detaching BCS/MSR/FP");

            IsFocused = false;

            // Detaches the same handlers Focus attached, so device events stop reaching this
            // activity while it is unfocused.
            barcodeScanner.BarcodeScanned -= BarcodeScanner_BarcodeScanned;
            magneticStripeReader.CardRead -= MagneticStripeReader_MagstripeScanned;
            magneticStripeReader.CardReadError -= MagneticStripeReader_CardReadError;

            if (magneticStripeReader is iEmvReader)
            {
                ((iEmvReader)magneticStripeReader).StopEmv();
            }

            fingerprintScanner.FingerprintScanned -= FingerPrintScanner_FingerPrintScanned;

            // Mirrors the swipe subscription made in Focus on the credit handler client.
            if (creditHandler.Client is iCreditHandlerSwipe)
            {
                ((iCreditHandlerSwipe)creditHandler.Client).CardSwiped -= MagneticStripeReader_MagstripeScanned;
            }
        }

        /// <summary>
        /// The Complete
        /// </summary>
        public void Complete()
        {
            // Accepts scans again and replaces the Transaction. Card swipes, barcode and token
            // from the previous purchase are not carried over.
            canCheckout = true;
            IsCompleted = true;

            Transaction = new TransactionDto() { TransactionType = TransactionType.AUTH_PURCHASE };
        }

        /// <summary>
        /// The MagneticStripeReader_MagstripeScanned
        /// </summary>
        /// <param name="sender">The sender<see cref="object"/></param>
        /// <param name="cardData">The cardData<see cref="CardData"/></param>
        public void MagneticStripeReader_MagstripeScanned(object sender, CardData cardData)
        {
            // Counted as session activity before the canCheckout test, so even an ignored swipe is
            // reported.
            sessionService.ActivityDetected(this, "CheckoutActivity OnActivity - MSR Swipe Read");

            try
            {
                // False once Checkout has started, so a second swipe during the same purchase is
                // only logged.
                if (canCheckout)
                {
                    // A swipe without masked Track 2 data is logged and dropped, and canCheckout
                    // stays true so the customer can swipe again.
                    if (!string.IsNullOrEmpty(cardData.Track2Masked))
                    {
                        logger.Warn("CheckoutActivity - MagneticStripeReader detected card swipe, cart is eligible for checkout");
                        creditHandler.GetCardDataType(cardData);
                        // The swipe is kept on the Transaction, and SetTransactionTimedOut copies
                        // it onto its reversal.
                        Transaction.CardSwipes.Add(cardData);
                        Transaction.TransactionMethod = TransactionMethod.CARD;
                        Checkout();
                    }

                    else
                    {
                        logger.Error("CheckoutActivity - Missing Track2 Mask Data - unable to determine card type");
                    }
                }
                else
                {
                    logger.Warn("CheckoutActivity - MagneticStripeReader - additional scan after checkout started - ignoring");
                }
            }
            catch (Exception e)
            {
                // Exceptions from this handler, including any thrown inside Checkout, are logged
                // and not rethrown to the device's event source.
                logger.Error(e, "CheckoutActivity Error: An unhandled exception occurred while msr read");
            }
        }

        /// <summary>
        /// The BarcodeScanner_BarcodeScanned
        /// </summary>
        /// <param name="sender">The sender<see cref="object"/></param>
        /// <param name="barcode">The barcode<see cref="String"/></param>
        public void BarcodeScanner_BarcodeScanned(object sender, string barcode)
        {
            // Reported as activity even when the barcode is then rejected or ignored.
            sessionService.ActivityDetected(this, "CheckoutActivity OnActivity - Barcode Scanned");

            try
            {
                // Product barcodes are tested before payment barcodes. A barcode that matches a
                // product is never treated as payment, even if creditHandler.IsBarcodePayment
                // would accept it.
                if (canCheckout)
                {

                    // Check if the barcode is a product first, to avoid any gift card ambiguity
                    if (!IsProductBarcode(barcode) && creditHandler.IsBarcodePayment(barcode))
                    {
                        logger.Info("CheckoutActivity - Payment Barcode detected, cart is eligible to checkout");
                        // Barcode and method are recorded on the Transaction in both branches
                        // below, before the client type decides whether Checkout runs here.
                        Transaction.Barcode = barcode;
                        Transaction.TransactionMethod = TransactionMethod.BARCODE;

                        // For a Swipe client the barcode is only handed to the client with
                        // SendLoyaltyBarcode. Checkout is not called here, and canCheckout stays
                        // true.
                        if (creditHandler.Client is Swipe)
                        {
                            // Where card swipe client, not initated checkout, going to receive misleading success until card data marshalled
                            ((Swipe)creditHandler.Client).SendLoyaltyBarcode(barcode);
                        }
                        else
                        {
                            Checkout();
                        }
                    }
                    else
                    {
                        // Reached both for product barcodes and for barcodes the credit handler
                        // does not accept as payment.
                        logger.Info("CheckoutActivity - Invalid payment barcode Scanned " + barcode);
                    }
                }
                else
                {
                    logger.Warn("CheckoutActivity - BarcodeScanned - additional scan after checkout started - ignoring");
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "CheckoutActivity Error: An unhandled exception occurred while scanning barcodes");
            }
        }

        /// <summary>
        /// The FingerPrintScanner_FingerPrintScanned
        /// </summary>
        /// <param name="sender">The sender<see cref="object"/></param>
        /// <param name="fingerprintData">The fingerprintData<see cref="FingerprintData"/></param>
        public void FingerPrintScanner_FingerPrintScanned(object sender, FingerprintData fingerprintData)
        {
            // Counted as activity before the canCheckout test, like the other inputs.
            sessionService.ActivityDetected(this, "CheckoutActivity OnActivity - Fingerprint Scanned");

            try
            {
                if (canCheckout)
                {
                    // A null result means no stored fingerprint matched, and the scan is only
                    // logged.
                    Fingerprint fmd = fingerprintService.IdentifyFingerprint(fingerprintData.Fmd);

                    if (fmd != null)
                    {
                        logger.Info("CheckoutActivity - FingerprintScanned - Successful scan & lookup - proceeding to checkout");
                        // The matched record's Id becomes the token identity and its TokenData the
                        // payment token.
                        Transaction.TransactionMethod = TransactionMethod.TOKEN;
                        Transaction.TokenIdentity = fmd.Id.ToString();
                        Transaction.Token = fmd.TokenData;

                        Checkout();
                    }
                    else
                    {
                        logger.Warn("CheckoutActivity - FingerprintScanned - Successful scan, lookup, match failed");
                    }
                }
                else
                {
                    logger.Warn("CheckoutActivity - FingerprintScanned - additional scan after checkout started - ignoring");
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "CheckoutActivity Error: An unhandled exception occurred while scanning fingerprints");
            }
        }

        /// <summary>
        /// The IsProductBarcode
        /// </summary>
        /// <param name="barcode">The barcode<see cref="String"/></param>
        /// <returns>The <see cref="bool"/></returns>
        private bool IsProductBarcode(string barcode)
        {
            // Returns false for a null or empty barcode, for no match, and when the database
            // lookup throws. In each of those cases the barcode can still be tried as payment.
            bool isFound = false;

            try
            {
                if (!string.IsNullOrEmpty(barcode))
                {
                    using (EfDbContext ctx = new EfDbContext())
                    {
                        // The query narrows candidates with a substring match on the stored list,
                        // so "123" also finds a product stored as "41234, 999".
                        List<Product> products = ctx.Products.Where(x => x.Barcodes.Contains(barcode)).ToList<Product>();

                        if (products.Any())
                        {
                            // Confirms an exact match. Spaces are removed and the list is split on
                            // commas, so "41234, 999" becomes ["41234", "999"], which does not
                            // contain "123", and isFound stays false.
                            isFound = products.Where(p => p.Barcodes.Replace(" ", string.Empty).Split(',')
                                .Contains(barcode)).Any();
                        }
                    }
                }
                else
                {
                    logger.Error($"CheckoutActivity IsProductBarcode - An empty barcode was submitted, cannot succeed");
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "CheckoutActivity IsProductBarcode - An unhandled exception has occurred");
            }

            return isFound;
        }

        /// <summary>
        /// The Checkout
        /// </summary>
        public void Checkout()
        {
            // The handle is reset and the flag raised before waiting, so only a CheckoutSuccess
            // subscription made from here on releases the wait.
            listenerRegister.Reset();
            listenerTimeout = true;

            // Prevent additional scans
            canCheckout = false;

            // Reports checkout as session activity before the Sale is built.
            sessionService.ActivityDetected(this, "Checkout");

            // PaymentTypeId is STORED_VALUE when GetStoredValueCardNumber returns a non-empty
            // value, and CREDIT_CARD when it returns null or empty.
            Transaction.Sale = new Sale()
            {
                TransactionDate = DateTime.Now,
                SaleItems = shoppingCartService.GetShoppingCart().ToSaleItems(),
                PaymentTypeId = String.IsNullOrEmpty(Transaction.GetStoredValueCardNumber()) ? PaymentType.CREDIT_CARD : PaymentType.STORED_VALUE 
            };

            // Runs before the Transaction is submitted, so the credit handler receives the
            // tiered-priced transaction.
            Transaction.ApplyTieredPricing(configurationService);

            // Register for completion result (or 10s timeout to proceed anyway ESA-218)
            Transaction.PropertyChanged += Transaction_PropertyChanged;

            // Blocks the calling thread, often a device event handler, for up to 10,000 ms. The
            // return value is not used. listenerTimeout tells whether a subscriber arrived.
            listenerRegister.WaitOne(10 * 1000);

            if(listenerTimeout)
            {
                // Only logged. The transaction is submitted either way.
                logger.Error("Listener timed out, nothing was registered to consume result of transaction in alloted 10 seconds");
            }

            // Transition and operate
            creditHandler.SubmitTransaction(Transaction);
        }

        /// <summary>
        /// The SetTransactionTimedOut
        /// </summary>
        public void SetTransactionTimedOut()
        {
            // Called when the card transaction times out.
            logger.Warn("CheckoutActivity SetTransactionTimedOut - CC transaction timed out, OfflineCC disabled");

            // Detached before Status is set to TIMEDOUT. Otherwise the PropertyChanged handler
            // would also raise CheckoutFailed and Completed, and Completed would fire twice with
            // the call below.
            Transaction.PropertyChanged -= Transaction_PropertyChanged;
            Transaction.Status = CreditHandlerTransactionStatus.TIMEDOUT;
            Transaction.SaveToDb();

            // The reversal reuses the sale, method, swipes, barcode and token, and takes its
            // TransactionId from Transaction.TransactionId2.
            TransactionDto voidTransaction = new TransactionDto()
            {
                TransactionType = TransactionType.REVERSAL,
                TransactionMethod = Transaction.TransactionMethod,
                TransactionId = Transaction.TransactionId2,
                Sale = Transaction.Sale,
                CardSwipes = Transaction.CardSwipes,
                Barcode = Transaction.Barcode,
                Token = Transaction.Token
            };

            // The reversal goes out through the same SubmitTransaction path as the purchase, with
            // no PropertyChanged handler attached to it.
            creditHandler.SubmitTransaction(voidTransaction);

            Completed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The SetOffline
        /// </summary>
        public void SetOffline()
        {
            // Called when the transaction goes offline and offline processing is enabled.
            logger.Info("CheckoutActivity - Transaction Offline - Offline Enabled - Success");

            // Marks the transaction offline and detaches the handler, so later Status changes on
            // it raise no success, failure or Completed events from this class.
            Transaction.Offline = true;
            Transaction.PropertyChanged -= Transaction_PropertyChanged;
            // The alert text carries the transaction Id, method and grand total, formatted with
            // "c" in the current culture.
            sessionService.ActivityAlert("TransactionWentOffline", $"TransactionID: {Transaction.Id} Method:{Transaction.TransactionMethod.ToString()} Amount:{Transaction.GetGrandTotal().ToString("c")}");
        }

        /// <summary>
        /// The Transaction_PropertyChanged
        /// </summary>
        /// <param name="sender">The sender<see cref="object"/></param>
        /// <param name="e">The e<see cref="PropertyChangedEventArgs"/></param>
        private void Transaction_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // On SUCCESS the sale message is sent, the shopping activity completes, and success
            // listeners receive the transaction.
            List<CreditHandlerTransactionStatus> successStatuses = new List<CreditHandlerTransactionStatus>()
            {
                CreditHandlerTransactionStatus.SUCCESS
            };

            // Only Status changes are acted on. Statuses other than SUCCESS, FAILURE (a declined
            // card) and TIMEDOUT leave the handler attached, waiting for a later change.
            if (e.PropertyName == "Status")
            {
                // Uses Status as it is when the event is read, not a value carried in the event
                // arguments.
                if (successStatuses.Contains(Transaction.Status))
                {
                    logger.Info("CheckoutActivity Transaction Success - marking complete");
                    // Raises the private backing event directly. The public add and remove
                    // accessors, and their wait handling, are not involved.
                    checkoutSuccess?.Invoke(this, Transaction);
                    // Completes the shopping activity held by the session, before the UDP sale
                    // message is sent.
                    sessionService.Complete(sessionService.GetActivity<iShoppingActivity>(false), null);
                    // Detached before the sale message and Completed, so no later Status change
                    // can repeat the success path.
                    Transaction.PropertyChanged -= Transaction_PropertyChanged;

                    SendSaleMessage(Transaction.Sale);
                    Completed?.Invoke(this, EventArgs.Empty);
                }
                else if (Transaction.Status == CreditHandlerTransactionStatus.FAILURE || Transaction.Status == CreditHandlerTransactionStatus.TIMEDOUT)
                {
                    logger.Info("CheckoutActivity - transaction Failure, going back to shopping");
                    // Failure listeners get the transaction before it is detached. Completed is
                    // raised last.
                    CheckoutFailed?.Invoke(this, Transaction);

                    Transaction.PropertyChanged -= Transaction_PropertyChanged;
                    Completed?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// The SendSaleMessage
        /// </summary>
        /// <param name="sale">The sale<see cref="Sale"/></param>
        private void SendSaleMessage(Sale sale)
        {
            // Builds one SaleData with one ProductData per sale item and sends it as a
            // single-element list. Prices are formatted with "c" in the current culture, so 3.5
            // becomes "$3.50" under en-US.
            SaleData saleData = new SaleData
            {
                Canceled = false,
                Processed = DateTime.Now,
                Products = new List<ProductData>()
            };

            foreach (SaleItem item in sale.SaleItems)
            {
                saleData.Products.Add(new ProductData()
                {
                    Count = item.Quantity,
                    Name = item.ProductName,
                    Price = item.Price.ToString("c")
                });
            }

            // Sent after the shopping activity has completed, and only on the SUCCESS path of the
            // PropertyChanged handler.
            udpMessageService.SendMessage(new List<SaleData>() { saleData });
        }
    }
}
