/*
 * Redeems a promo code against a stored value account. While focused, scanned barcodes are only
 * forwarded through the BarcodeScanned event. Redemption starts when Redeem is called, which needs
 * SetInfoTransaction to have supplied stored value info first. Redeem submits a RedeemPromo
 * transaction, and the result arrives through the transaction's Status property, becoming
 * RedeemPromoSuccess or RedeemPromoFailure followed by Completed. Complete drops both transactions
 * and any status subscription still pending.
 */
using System;
using CreditHandler;
using NLog;
using DeviceService;
using DeviceService.Devices;

namespace SessionService
{
    public class StoredValueRedeemPromoActivity : iStoredValueRedeemPromoActivity
    {
        public event EventHandler<string> BarcodeScanned;
        public event EventHandler<TransactionDto> RedeemPromoFailure;
        public event EventHandler<TransactionDto> RedeemPromoSuccess;
        public event EventHandler Completed;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private TransactionDto transaction;
        private TransactionDto infoTransaction;
        private iBarcodeScanner barcodeScanner;
        private iSessionService sessionService;
        private iCreditHandlerService creditHandler;
        private iDeviceService deviceService;

        public bool IsCompleted { get; set; }
        public bool IsFocused { get; set; }
        public bool HasTimer => true;

        public StoredValueRedeemPromoActivity(iSessionService sessionService, iCreditHandlerService creditHandler, iDeviceService deviceService)
        {
            this.creditHandler = creditHandler;
            this.sessionService = sessionService;
            this.deviceService = deviceService;
            this.IsCompleted = true;
        }

        public void Unfocus()
        {
            IsFocused = false;
            logger.Info("RedeemPromo Unfocus - Detatching BCS");
            barcodeScanner.BarcodeScanned -= BarcodeScanner_BarcodeScanned;
        }

        public void Focus()
        {
            IsFocused = true;
            IsCompleted = false;
            logger.Info("RedeemPromo Focus - Attaching BCS");
            barcodeScanner = deviceService?.GetDevice<iBarcodeScanner>();
            barcodeScanner.BarcodeScanned += BarcodeScanner_BarcodeScanned;
        }

        /// <summary>
        /// A scan does not redeem anything by itself; a listener on BarcodeScanned decides whether
        /// to call Redeem with the code.
        /// </summary>
        private void BarcodeScanner_BarcodeScanned(object sender, string promoCode)
        {
            logger.Info("StoredValueRedeemPromoActivity - User attempted to scan in Promo Code "+promoCode);
            BarcodeScanned?.Invoke(this, promoCode);
        }

        public void Redeem(string promoCode)
        {
            sessionService.ActivityDetected(this, "StoredValueRedeemPromoActivity - Attempting to start Promo Redemption");
            // Both a missing info transaction and missing stored value info take the failure path.
            if (this.infoTransaction?.StoredValueInfo != null)
            {
                transaction = new TransactionDto() { TransactionType = TransactionType.RedeemPromo };
                // Subscribing before SubmitTransaction means a Status change raised during the
                // submit call is still handled.
                transaction.PropertyChanged += Transaction_PropertyChanged;
                transaction.StoredValueInfo = this.infoTransaction.StoredValueInfo;
                transaction.CopyStoredValue(this.infoTransaction);
                transaction.PromoCode = promoCode;
                creditHandler.SubmitTransaction(transaction);
            }
            else
            {
                logger.Error($"StoredValueRedeemPromoActivity Redeem - Missing StoredValueCard Info - Out of Sequence");
                // Listeners get a new, empty RedeemPromo transaction, because no real one was
                // created.
                RedeemPromoFailure?.Invoke(this, new TransactionDto { TransactionType = TransactionType.RedeemPromo });
                Completed?.Invoke(this, EventArgs.Empty);
            }
        }

        public void SetInfoTransaction(TransactionDto infoTransaction)
        {
            this.infoTransaction = infoTransaction;
        }

        /// <summary>
        /// Success and failure events carry the transaction that raised the change. Statuses other
        /// than Approved and SystemError keep the subscription open.
        /// </summary>
        private void Transaction_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Status")
            {
                if (transaction.Status == CreditHandlerTransactionStatus.Approved)
                {
                    RedeemPromoSuccess?.Invoke(this, (TransactionDto)sender);
                    transaction.PropertyChanged -= Transaction_PropertyChanged;
                    Completed?.Invoke(this, EventArgs.Empty);
                }

                if (transaction.Status == CreditHandlerTransactionStatus.SystemError)
                {
                    RedeemPromoFailure?.Invoke(this, (TransactionDto)sender);
                    transaction.PropertyChanged -= Transaction_PropertyChanged;
                    Completed?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Detaches from a transaction that is still pending, so a late Status change raises no
        /// event after the activity has finished.
        /// </summary>
        public void Complete()
        {
            this.IsCompleted = true;
            if (this.transaction != null)
            {
                this.transaction.PropertyChanged -= Transaction_PropertyChanged;
            }
            this.transaction = null;
            this.infoTransaction = null;
        }
    }
}
