/*
 * Takes a card swipe or tap, a payment barcode or a fingerprint and submits the cart as a credit
 * handler transaction. Focus hooks the device events. The first valid input, while canCheckout is
 * true, fills Transaction and calls Checkout. Checkout locks out further input, builds the Sale
 * and watches Transaction for a Status change. It then waits up to ten seconds for a
 * CheckoutSuccess subscriber before submitting. The credit handler's status change then decides
 * the outcome. Successful or Submitted completes the shopping activity and broadcasts the sale
 * over UDP. Failed raises CheckoutFailed. Complete reopens input and starts a fresh transaction
 * for the next checkout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CreditHandler;
using DeviceService;
using DeviceService.Devices;
using FingerprintService;
using Kiosk.Database;
using NLog;
using ShoppingCartService;
using UdpMessageService;
using Kiosk.Configuration;
using System.ComponentModel;

namespace SessionService
{    
    public class CheckoutActivity : iCheckoutActivity
    {

        private const string ACTIVITY_NAME = "CheckoutActivity";
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private bool canCheckout;
        private iBarcodeScanner barcodeScanner;
        private iMagneticStripeReader magneticStripeReader;
        private iFingerprintScanner fingerprintScanner;

        iSessionService sessionService;
        iCreditHandlerService creditHandler;
        iDeviceService deviceService;
        iFingerprintService fingerprintService;
        iShoppingCartService shoppingCartService;
        iUdpMessageService udpMessageService;

        KioskConfiguration configuration;

        /// <summary>
        /// Signalled by the CheckoutSuccess add accessor; Checkout resets it and then waits on it.
        /// </summary>
        private AutoResetEvent listenerRegister;
        /// <summary>
        /// Checkout sets this true just before waiting; a subscription clears it, so a true value
        /// after the wait means nobody subscribed in time.
        /// </summary>
        private bool listenerTimeout;
        /// <summary>
        /// Serialises adds and removes on checkoutSuccess together with the flag update and the
        /// signal.
        /// </summary>
        private readonly object checkoutLock = new object();

        public event EventHandler<TransactionDto> CheckoutFailed;
        private event EventHandler<TransactionDto> checkoutSuccess;

        /// <summary>
        /// Used to define checkout successful event from credit handler. This event has a blocker registered with it, to wait for a handler to be attached before submitting this transaction, if one isn't attached, by the time 10 seconds elapses, the transaction will be submitted without a listener regisgtered.
        /// </summary>
        public event EventHandler<TransactionDto> CheckoutSuccess
        {
            add
            {
                lock (this.checkoutLock)
                {
                    // Clearing the flag before Set lets the waiting Checkout read false when it
                    // wakes; a subscription made before Checkout's Reset does not count, because
                    // Reset sets the flag back to true.
                    this.checkoutSuccess += value;
                    this.listenerTimeout = false;
                    this.listenerRegister.Set();
                }
            }

            remove
            {
                lock (this.checkoutLock)
                {
                    this.checkoutSuccess -= value;
                }
            }
        }

        public event EventHandler Completed;

        public TransactionDto Transaction { get; set; }
        public bool IsFocused { get; private set; }
        public bool IsCompleted { get; set; }
        public bool HasTimer { get { return true; } }

        public CheckoutActivity(iSessionService sessionService, iDeviceService deviceService, iCreditHandlerService creditHandler, iFingerprintService fingerprintService, iShoppingCartService shoppingCartService, iUdpMessageService udpMessageService, KioskConfiguration configuration)
        {
            this.sessionService = sessionService;
            this.creditHandler = creditHandler;
            this.deviceService = deviceService;
            this.fingerprintService = fingerprintService;
            this.shoppingCartService = shoppingCartService;
            this.udpMessageService = udpMessageService;
            this.configuration = configuration;

            this.canCheckout = true;
            this.IsCompleted = true;
            // Created up front so the input handlers can write payment data into it before
            // Checkout builds the Sale.
            this.Transaction = new TransactionDto { TransactionType = TransactionType.Register };
            this.listenerRegister = new AutoResetEvent(false);
            this.listenerTimeout = false;
        }

        /// <summary>
        /// Begins CheckoutActivity by attaching event handlers to BCS/MSR/FP Scanner Input Events and then
        /// entering into a listening state to detect when an approved payment method is used.
        /// </summary>
        public void Focus()
        {
            logger.Info($"CheckoutActivity Focus - Attaching BCS/MSR/FP");
            IsFocused = true;
            IsCompleted = false;

            barcodeScanner = deviceService.GetDevice<iBarcodeScanner>();
            barcodeScanner.BarcodeScanned += BarcodeScanner_BarcodeScanned;

            magneticStripeReader = deviceService?.GetDevice<iMagneticStripeReader>();
            magneticStripeReader.MagstripeScanned += MagneticStripeReader_MagstripeScanned;
            // NFC starts only when the reader implements iNfcReader, has NFC enabled and the
            // credit handler reports NFC; Unfocus tests the same three conditions before stopping
            // it.
            if(magneticStripeReader is iNfcReader && ((iNfcReader)magneticStripeReader).IsNFCEnabled() && creditHandler.HasNFC())
            {
                ((iNfcReader)magneticStripeReader).StartNFC();
            }

            fingerprintScanner = deviceService?.GetDevice<iFingerprintScanner>();
            fingerprintScanner.FingerprintScanned += FingerPrintScanner_FingerPrintScanned;

            // A CastlesPay client's card swipes go to the same handler as the stripe reader, so
            // both reach Checkout the same way.
            if(creditHandler.Client is CastlesPay)
            {
                ((CastlesPay)creditHandler.Client).CardSwiped += MagneticStripeReader_MagstripeScanned;
            }
        }

        /// <summary>
        /// Stops CheckoutActivity by detaching event handlers from BCS/MSR/FP Scanner Input Events and disables listening state
        /// for detecting when an approved payment method is used.
        /// </summary>
        public void Unfocus()
        {
            logger.Info($"CheckoutActivity Unfocus - Detaching BCS/MSR/FP");
            IsFocused = false;
            // Uses the device references stored by Focus, so Focus must have run before Unfocus.
            barcodeScanner.BarcodeScanned -= BarcodeScanner_BarcodeScanned;
            magneticStripeReader.MagstripeScanned -= MagneticStripeReader_MagstripeScanned;
            if(magneticStripeReader is iNfcReader && ((iNfcReader)magneticStripeReader).IsNFCEnabled() && creditHandler.HasNFC())
            {
                ((iNfcReader)magneticStripeReader).StopNFC();
            }
            fingerprintScanner.FingerprintScanned -= FingerPrintScanner_FingerPrintScanned;

            if (creditHandler.Client is CastlesPay)
            {
                ((CastlesPay)creditHandler.Client).CardSwiped -= MagneticStripeReader_MagstripeScanned;
            }
        }

        /// <summary>
        /// Resets canCheckout boolean to true and resets Transaction Dto
        /// </summary>
        public void Complete()
        {            
            // After Checkout clears canCheckout, every scan is ignored until this reset.
            canCheckout = true;
            IsCompleted = true;
            Transaction = new TransactionDto { TransactionType = TransactionType.Register };
        }

        public void MagneticStripeReader_MagstripeScanned(object sender, CardData cardData)
        {
            sessionService.ActivityDetected(this, "CheckoutActivity OnActivity - MSR Swipe Read");
            try
            {
                if (canCheckout)
                {
                    // A swipe without masked Track 2 data is logged and ignored, and checkout
                    // stays open for another attempt.
                    if(!string.IsNullOrEmpty(cardData.Track2Masked))
                    {
                        logger.Warn($"CheckoutActivity - MagneticStripeReader detected card swipe, cart is eligible for checkout");
                        creditHandler.GetCardDataType(cardData);

                        // Swipes are appended, and SetTransactionTimedOut copies the whole list
                        // into the offline transaction.
                        Transaction.CardSwipes.Add(cardData);
                        Transaction.TransactionMethod = TransactionMethod.Card;
                        Checkout();
                    }
                    else
                    {
                        logger.Error($"CheckoutActivity - Missing Track2 Mask Data - unable to determine card type");
                    }
                }
                else
                {
                    logger.Warn($"CheckoutActivity - MagneticStripeReader - additional scan after checkout started - ignoring");
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from Checkout, is logged here rather than passed
                // back to the device event source.
                logger.Error(ex, $"CheckoutActivity Error: An unhandled exception occurred while msr read");
            }
        }

        public void BarcodeScanner_BarcodeScanned(object sender, string barcode)
        {
            sessionService.ActivityDetected(this, "CheckoutActivity OnActivity - Barcode Scanned");
            try
            {
                if(canCheckout)
                {
                    // The barcode pays only if no product owns it and the credit handler
                    // recognises it as a payment barcode; a product scan falls to the log branch.
                    if(!IsProductBarcode(barcode) && creditHandler.IsBarcodePayment(barcode))
                    {
                        logger.Info($"CheckoutActivity - Payment Barcode detected, cart is eligible to checkout");
                        Transaction.Barcode = barcode;
                        Transaction.TransactionMethod = TransactionMethod.Barcode;
                        Checkout();
                    }
                    else
                    {
                        logger.Info($"CheckoutActivity - Invalid payment barcode Scanned " + barcode);
                    }
                }
                else
                {
                    logger.Warn($"CheckoutActivity - BarcodeScanned - additional scan after checkout started - ignoring");
                }
            }            
            catch (Exception ex)
            {
                logger.Error(ex, $"CheckoutActivity Error: An unhandled exception occurred while scanning barcodes");
            }
        }

        public void FingerPrintScanner_FingerPrintScanned(object sender, FingerprintData fingerprintData)
        {
            sessionService.ActivityDetected(this, "CheckoutActivity OnActivity - Fingerprint Scanned");
            try
            {
                if(canCheckout)
                {
                    // A null match keeps canCheckout true, so the customer can scan again.
                    var matchingPrint = fingerprintService.IdentifyFingerprint(fingerprintData.Fmd);

                    if (matchingPrint != null)
                    {
                        logger.Info($"CheckoutActivity - FingerprintScanned - Successful scan & lookup - proceeding to checkout");
                        Transaction.TransactionMethod = TransactionMethod.Fingerprint;
                        // The matched print's id and token data become the transaction's payment
                        // token.
                        Transaction.TokenIdentity = matchingPrint.Id.ToString();
                        Transaction.Token = matchingPrint.TokenData;
                        Checkout();
                    }
                    else
                    {
                        logger.Warn($"CheckoutActivity - FingerprintScanned - Successful scan, lookup, match failed");
                    }
                }
                else
                {
                    logger.Warn($"CheckoutActivity - FingerprintScanned - additional scan after checkout started - ignoring");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"CheckoutActivity Error: An unhandled exception occurred while scanning fingerprints");
            }
        }

        private bool IsProductBarcode(string barcode)
        {
            bool result = false;

            try
            {
                if(!string.IsNullOrEmpty(barcode))
                {
                    using (var db = new EfDbContext())
                    {
                        // The database filter is a substring match, so it can return near misses
                        // that the next step removes.
                        var products = db.Products.Where(x => x.Barcodes.Contains(barcode)).ToList();
                        if (products.Any())
                        {
                            // Exact match against the comma list with spaces removed; Barcodes
                            // "123, 4567" with scan "456" passes the substring filter, but the
                            // split gives "123" and "4567", so the result is false.
                            result = products.Where(p => p.Barcodes.Replace(" ", string.Empty).Split(',').Contains(barcode)).Any();
                        }
                    }
                }
                else
                {
                    logger.Error($"CheckoutActivity IsProductBarcode - An empty barcode was submitted, cannot succeed");
                }
            }
            catch (Exception ex)
            {
                // On an exception the method returns false, so the barcode is not treated as a
                // product.
                logger.Error(ex, $"CheckoutActivity IsProductBarcode - An unhandled exception has occurred");
            }

            return result;
        }

        public void Checkout()
        {
            // Explicitly reset the checkout connection flags
            listenerRegister.Reset();
            listenerTimeout = true;

            // Cleared before the wait so inputs arriving during the ten seconds hit the ignore
            // branches.
            canCheckout = false;
            sessionService.ActivityDetected(this, "Checkout");

            //build sale
            Transaction.Sale = new Sale
            {
                TransactionDate = DateTime.Now,
                SaleItems = shoppingCartService.GetShoppingCart().ToSaleItems(),
                PaymentTypeId = string.IsNullOrEmpty(Transaction.GetStoredValueCardNumber()) ? PaymentType.CreditCard : PaymentType.StoredValueCard
            };

            Transaction.ApplyTieredPricing(configuration);

            // Attach event handler for status change after locking out checkout
            Transaction.PropertyChanged += Transaction_PropertyChanged;
            
            // wait up to 10 seconds to allow a listener for the checkout success event to be attached. If not, submit regardless
            // this resolves a situation where checkout is being explicitly handled by a class that registers a listener for checkout,
            // but the registration occurs after
            listenerRegister.WaitOne(10000);

            if(listenerTimeout)
            {
                logger.Error("Listener timed out, nothing was registered to consume result of transaction in alloted 10 seconds");
            }

            // Submission happens whether or not a listener arrived; the flag only decides the
            // error log above.
            creditHandler.SubmitTransaction(Transaction);
        }

        /// <summary>
        /// Used to set the transaction as timed out when a card tap has been timed out
        /// should only be triggered when offline card is disabled
        /// </summary>
        public void SetTransactionTimedOut()
        {
            logger.Warn($"CheckoutActivity SetTransactionTimedOut - CC transaction timed out, OfflineCC disabled");
            // Detached first so setting Failed below does not run the failure path; the
            // transaction is resubmitted as Offline instead, and only Completed is raised.
            Transaction.PropertyChanged -= Transaction_PropertyChanged;

            Transaction.Status = CreditHandlerTransactionStatus.Failed;

            // Save Failed CC Transaction to local Db
            Transaction.SaveToDb();

            // Offline the transaction and attempt to redeem it
            var offlineTransaction = new TransactionDto
            {
                TransactionType = TransactionType.Offline,
                TransactionMethod = Transaction.TransactionMethod,
                TransactionId = Transaction.TransactionId2,
                Sale = Transaction.Sale,
                CardSwipes = Transaction.CardSwipes,
                Barcode = Transaction.Barcode,
                Token = Transaction.Token,
            };
            creditHandler.SubmitTransaction(offlineTransaction);

            Completed?.Invoke(this, EventArgs.Empty);
        }

        public void SetOffline()
        {
            // Marks the transaction offline and detaches the status handler, so later status
            // changes no longer complete the session here; the alert reports id, method and grand
            // total as currency.
            Transaction.Offline = true;
            Transaction.PropertyChanged -= Transaction_PropertyChanged;
            sessionService.ActivityAlert("TransactionWentOffline", string.Format("TransactionID: {0} Method:{1} Amount:{2}", Transaction.Id, Transaction.TransactionMethod.ToString(), Transaction.GetGrandTotal().ToString("c")));                        
        }

        /// <summary>
        /// Detects Transaction status change to Success or Failed and outcomes Session based on result.
        /// Success - CheckoutActivity marked as Complete, moves to ShoppingActivity Focus 
        /// and dispatches UDP message with Sale Data.
        /// Failure - CheckoutActivity raises CheckoutFailed and completes.
        /// </summary>
        private void Transaction_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Submitted counts as success along with Successful; every other status except Failed
            // is ignored and leaves the handler attached.
            List<CreditHandlerTransactionStatus> successStumps = new List<CreditHandlerTransactionStatus>
            {
                CreditHandlerTransactionStatus.Successful,
                CreditHandlerTransactionStatus.Submitted
            };

            // Changes to other properties are ignored.
            if (e.PropertyName == "Status")
            {
                if (successStumps.Contains(Transaction.Status))
                {
                    logger.Info($"CheckoutActivity Transaction Success - marking complete");

                    checkoutSuccess?.Invoke(this, Transaction);
                    sessionService.Complete(sessionService.GetActivity<iShoppingActivity>(false), null);
                    // Detached after success so a later status change cannot raise the events a
                    // second time.
                    Transaction.PropertyChanged -= Transaction_PropertyChanged;

                    SendSaleMessage(Transaction.Sale);
                    Completed?.Invoke(this, EventArgs.Empty);
                }
                else if (Transaction.Status == CreditHandlerTransactionStatus.Failed)
                {
                    logger.Info($"CheckoutActivity - transaction Failure, going back to shopping");
                    CheckoutFailed?.Invoke(this, Transaction);
                    Transaction.PropertyChanged -= Transaction_PropertyChanged;

                    Completed?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Broadcasts one SaleData per sale, with each item's quantity, name and price formatted as
        /// currency in the current culture.
        /// </summary>
        private void SendSaleMessage(Sale sale)
        {
            //build data package and send UDP broadcast, adjust credit
            SaleData saleData = new SaleData
            {
                Canceled = false,
                Processed = DateTime.Now,
                Products = new List<ProductData>()
            };

            foreach (var item in sale.SaleItems)
            {
                saleData.Products.Add(new ProductData
                {
                    Count = item.Quantity,
                    Name = item.ProductName,
                    Price = item.Price.ToString("c")
                });
            }

            //Send UDP broadcast to display a Sale
            udpMessageService.SendMessage(new List<SaleData> { saleData });
        }
    }
}
