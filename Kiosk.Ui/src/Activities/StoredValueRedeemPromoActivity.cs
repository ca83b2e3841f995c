/*
 * Runs one promo-code redemption against a stored-value card. Focus hooks the barcode scanner so
 * each scanned code is passed on through BarcodeScanned, and Unfocus unhooks it.
 * SetInfoTransaction must supply the card before Redeem. Redeem builds a REDEEM_PROMO_CODE
 * transaction from that card's stored-value data and the code, submits it to the credit handler,
 * and watches its Status. SUCCESS or FAILURE raises the matching event and then Completed, and
 * Complete resets the activity for its next use.
 */
using System;

using System.ComponentModel;

using SessionService;

using CreditHandler;
using DeviceService;
using NLog;
using DeviceService.Devices;

namespace Kiosk.Ui.Activities
{
    /// <summary>
    /// Redeems a scanned or typed promo code against the stored-value account set by
    /// SetInfoTransaction.
    /// </summary>
    public class StoredValueRedeemPromoActivity : iStoredValueRedeemPromoActivity
    {
        public event EventHandler<string> BarcodeScanned;
        public event EventHandler<TransactionDto> RedeemPromoFailure;
        public event EventHandler<TransactionDto> RedeemPromoSuccess;
        public event EventHandler Completed;

        /// <summary>
        /// Focus sets this false and Complete sets it true again. The constructor starts it true,
        /// so an activity that was never focused counts as done.
        /// </summary>
        public bool IsCompleted { get; set; }
        public bool IsFocused { get; set; }

        public bool HasTimer => true;

        #region Activity Specific Logic 

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The redemption in progress. Its PropertyChanged handler stays attached until a final
        /// status arrives or Complete runs.
        /// </summary>
        private TransactionDto transaction;
        /// <summary>
        /// The card-lookup transaction passed to SetInfoTransaction. Redeem copies its stored-value
        /// data, and Complete clears it.
        /// </summary>
        private TransactionDto infoTransaction;
        private iBarcodeScanner barcodeScanner;
        private iSessionService sessionService;
        private iCreditHandlerService creditHandler;
        private iDeviceService deviceService;


        public StoredValueRedeemPromoActivity(iSessionService sessionService, 
            iCreditHandlerService creditHandler,
            iDeviceService deviceService)
        {
            this.creditHandler = creditHandler;
            this.sessionService = sessionService;
            this.deviceService = deviceService;

            this.IsCompleted = true;
        }


        /// <summary>
        /// Focus must have run first, or barcodeScanner is still null here.
        /// </summary>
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
            // The null-conditional only guards deviceService; a missing scanner still throws on
            // the next line.
            barcodeScanner = deviceService?.GetDevice<iBarcodeScanner>();
            barcodeScanner.BarcodeScanned += BarcodeScanner_BarcodeScanned;
        }

        /// <summary>
        /// Only forwards the code to the screen; redemption starts when Redeem is called.
        /// </summary>
        private void BarcodeScanner_BarcodeScanned(object sender, string promoCode)
        {
            logger.Info("StoredValueRedeemPromoActivity - User attempted to scan in Promo Code " + promoCode);
            BarcodeScanned?.Invoke(this, promoCode);
        }


        public void Redeem(string promoCode)
        {
            // The session service is told of the attempt before the card check, so it is reported
            // even when the out-of-sequence branch follows.
            sessionService.ActivityDetected(this, "StoredValueRedeemPromoActivity - Attempting to start Promo Redemption");

            // Without a card from SetInfoTransaction, or with one that lacks StoredValueInfo,
            // nothing is submitted and the else branch fails at once.
            if (infoTransaction?.StoredValueInfo != null)
            {
                transaction = new TransactionDto()
                {
                    TransactionType = TransactionType.REDEEM_PROMO_CODE
                };

                // Attached before submitting so a status change raised inside SubmitTransaction is
                // caught.
                transaction.PropertyChanged += Transaction_PropertyChanged;

                transaction.StoredValueInfo = infoTransaction.StoredValueInfo;
                transaction.CopyStoredValue(infoTransaction);

                transaction.PromoCode = promoCode;

                // The outcome is read from Status changes on this object in
                // Transaction_PropertyChanged, not from this call.
                creditHandler.SubmitTransaction(transaction);
            }
            else
            {
                logger.Error("StoredValueRedeemPromoActivity Redeem - Missing StoredValueCard Info - Out of Sequence");
                // A fresh Redeem DTO stands in for the missing transaction so listeners still get
                // a typed argument.
                RedeemPromoFailure?.Invoke(this, new TransactionDto() { TransactionType = TransactionType.REDEEM_PROMO_CODE });
                // Completed follows the failure event, the same order the status handler uses, so
                // listeners always see the outcome first.
                Completed?.Invoke(this, EventArgs.Empty);
            }
        }

        public void SetInfoTransaction(TransactionDto infoTransaction)
        {
            // Only stored here. Redeem reads StoredValueInfo at the moment it is called, so the
            // card can be set at any time before that.
            this.infoTransaction = infoTransaction;
        }

        void Transaction_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other property changes, and any status other than SUCCESS or FAILURE, are ignored,
            // so intermediate updates do not end the activity.
            if (e.PropertyName == "Status")
            {
                if (transaction.Status == CreditHandlerTransactionStatus.SUCCESS)
                {
                    // The sender is the submitted transaction, so listeners see its final status
                    // and fields.
                    RedeemPromoSuccess?.Invoke(this, (TransactionDto)sender);
                    // The handler is detached before Completed, so a later status change on this
                    // transaction cannot raise a second outcome.
                    transaction.PropertyChanged -= Transaction_PropertyChanged;
                    Completed?.Invoke(this, EventArgs.Empty);
                }
                else if (transaction.Status == CreditHandlerTransactionStatus.FAILURE)
                {
                    RedeemPromoFailure?.Invoke(this, (TransactionDto)sender);
                    transaction.PropertyChanged -= Transaction_PropertyChanged;
                    Completed?.Invoke(this, EventArgs.Empty);
                }
            }
        }


        public void Complete()
        {
            IsCompleted = true;
            if (transaction != null)
            {
                // The handler is unhooked here as well, in case Complete runs before a final
                // status arrives, so a late result raises no events.
                transaction.PropertyChanged -= Transaction_PropertyChanged;
            }
            transaction = null;
            // With the card cleared, the next Redeem fails as out of sequence until
            // SetInfoTransaction is called again.
            infoTransaction = null;
        }

        #endregion
    }
}
