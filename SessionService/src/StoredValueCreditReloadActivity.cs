/*
 * Reloads a stored value account by charging a swiped credit card. Focus attaches to the stripe
 * reader, starts NFC when both the reader and the credit handler support it, hooks the payment
 * client's own swipe event for one client type, and creates a fresh reload transaction. Callers
 * supply account info with SetInfoTransaction and the amount with SetReloadAmount before a swipe.
 * A credit card swipe with a positive amount fills the transaction and raises ValidMsrSwipe, and
 * Reload then detaches the inputs, watches Status and submits the transaction. A Status outcome,
 * SetOffline or SetTransactionTimedOut raises Completed, and Complete clears the per-session
 * state.
 */
using CreditHandler;
using DeviceService.Devices;
using Kiosk.Database;
using NLog;
using System;
using System.ComponentModel;

namespace SessionService
{
    public class StoredValueCreditReloadActivity : iStoredValueCreditReloadActivity
    {
        private const string ACTIVITY_NAME = "StoredValueCreditReload";
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Source of the account details copied into Transaction on a valid swipe; it must be set
        /// before a credit card is swiped with an amount, or that swipe throws.
        /// </summary>
        TransactionDto infoTransaction;
        /// <summary>
        /// Stays 0 until SetReloadAmount is called, and while it is not above 0 every swipe is
        /// rejected.
        /// </summary>
        decimal reloadAmount;
        private iSessionService sessionService;
        private DeviceService.iDeviceService deviceService;
        private iCreditHandlerService creditHandler;
        private iMagneticStripeReader magneticStripeReader;

        public event EventHandler<TransactionDto> CreditReloadSuccess;
        public event EventHandler<TransactionDto> CreditReloadFailure;
        public event EventHandler ValidMsrSwipe;
        public event EventHandler Completed;

        /// <summary>
        /// Recreated by each Focus and set to null by Complete, so Reload, SetOffline and
        /// SetTransactionTimedOut need a Focus after the last Complete.
        /// </summary>
        public TransactionDto Transaction { get; set; }

        public bool IsCompleted { get; set; }
        public bool IsFocused { get; set; }
        public bool HasTimer
        {
            get { return true; }
        }

        public StoredValueCreditReloadActivity(iSessionService sessionService, DeviceService.iDeviceService deviceService, iCreditHandlerService creditHandler)
        {
            this.deviceService = deviceService;
            this.creditHandler = creditHandler;
            this.sessionService = sessionService;
            // Starts completed; Focus clears this, which lets SessionService.Complete choose this
            // activity as the next focus.
            IsCompleted = true;
        }

        public void Unfocus()
        {
            IsFocused = false;
            logger.Info("StoredValueCreditReloadActivity Unfocus - Detaching MSR");
            magneticStripeReader.MagstripeScanned -= MagneticStripeReader_MagstripeScanned;
            // NFC is stopped only under the same three conditions that Focus used to start it.
            if (magneticStripeReader is iNfcReader && ((iNfcReader)magneticStripeReader).IsNFCEnabled() && creditHandler.HasNFC())
                ((iNfcReader)magneticStripeReader).StopNFC();
            if (creditHandler.Client is CastlesPay)
                ((CastlesPay)creditHandler.Client).CardSwiped -= MagneticStripeReader_MagstripeScanned;
        }

        public void Focus()
        {
            logger.Info("StoredValueCreditReloadActivity Focus - Attaching MSR");
            IsFocused = true;
            IsCompleted = false;
            magneticStripeReader = deviceService?.GetDevice<iMagneticStripeReader>();
            magneticStripeReader.MagstripeScanned += MagneticStripeReader_MagstripeScanned;
            if(magneticStripeReader is iNfcReader && ((iNfcReader)magneticStripeReader).IsNFCEnabled() && creditHandler.HasNFC())
                ((iNfcReader)magneticStripeReader).StartNFC();
            // A new transaction on each focus, so swipes from an earlier focus do not carry over.
            Transaction = new TransactionDto
            {
                TransactionType = TransactionType.STORED_VALUE_RELOAD,
                TransactionMethod = TransactionMethod.CARD
            };
            
            if (creditHandler.Client is CastlesPay)
                ((CastlesPay)creditHandler.Client).CardSwiped += MagneticStripeReader_MagstripeScanned;
        }

        public void SetInfoTransaction(TransactionDto infoTransaction)
        {
            this.infoTransaction = infoTransaction;
        }

        public void SetReloadAmount(decimal reloadAmount)
        {
            this.reloadAmount = reloadAmount;
        }

        public void Reload()
        {
            // Unfocusing first detaches the swipe handlers, so later swipes cannot change the
            // transaction while it is processed.
            Unfocus();
            // Subscribed before submitting, so a Status change raised during SubmitTransaction is
            // not missed.
            Transaction.PropertyChanged += Transaction_PropertyChanged;
            creditHandler.SubmitTransaction(Transaction);
        }

        private void MagneticStripeReader_MagstripeScanned(object sender, CardData cardData)
        {
            sessionService.ActivityDetected(this, "StoredValueCreditReloadActivity MagstripeScanned");
            creditHandler.GetCardDataType(cardData);

            // Example: a credit card with reloadAmount 20.00 is accepted; the same card with
            // reloadAmount 0, or a stored value card, is rejected.
            if(cardData.CardType == CardType.CREDIT_CARD && reloadAmount > 0.0M)
            {
                logger.Info("StoredValueCreditReloadActivity MagstripeScanned - Valid Credit Card & ReloadAmount - Starting Auth for Amount: " + reloadAmount.ToString("c"));
                Transaction.StoredValueInfo = infoTransaction.StoredValueInfo;
                Transaction.CopyStoredValue(infoTransaction);
                // Every accepted swipe appends here, so several valid swipes in one focus add
                // several entries.
                Transaction.CardSwipes.Add(cardData);
                Transaction.ReloadAmount = reloadAmount;
                this.ValidMsrSwipe?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                logger.Error("StoredValueCreditReload - MagstripeScanned - Invalid Card Type " + cardData.CardType.ToString() + " or reload amount not yet specified");
                // On a rejected swipe, that client type is told to clear the swipe it holds.
                if(creditHandler.Client is CastlesPay)
                    ((CastlesPay)creditHandler.Client).ClearCardSwipe();
            }
        }

        private void Transaction_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Statuses other than COMPLETED and ERROR leave the handler attached to wait for the
            // next change.
            if (e.PropertyName == "Status")
            {
                if (Transaction.Status == CreditHandlerTransactionStatus.COMPLETED)
                {
                    CreditReloadSuccess?.Invoke(this, (TransactionDto)sender);
                    // Unsubscribing must come before Completed, because when this activity is
                    // registered with the session service that event leads to Complete, which sets
                    // Transaction to null.
                    Transaction.PropertyChanged -= Transaction_PropertyChanged;
                    this.Completed?.Invoke(this, EventArgs.Empty);
                    return;
                } else if (Transaction.Status == CreditHandlerTransactionStatus.ERROR)
                {
                    CreditReloadFailure?.Invoke(this, (TransactionDto)sender);
                    Transaction.PropertyChanged -= Transaction_PropertyChanged;
                    // If the nested reload step had completed while the whole transaction failed,
                    // a REFUND for its TransactionId2 with the same Sale is submitted.
                    if (Transaction.ReloadTransaction != null && Transaction.ReloadTransaction.Status == CreditHandlerTransactionStatus.COMPLETED)
                    {
                        var reloadTransaction = new TransactionDto
                        {
                            TransactionType = TransactionType.REFUND,
                            TransactionId = Transaction.ReloadTransaction.TransactionId2,
                            Sale = Transaction.Sale
                        };
                        creditHandler.SubmitTransaction(reloadTransaction);
                    }
                    this.Completed?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public void SetOffline()
        {
            Transaction.Offline = true;
            // Detaching first keeps a later Status change from raising success or failure after
            // this activity has completed.
            Transaction.PropertyChanged -= Transaction_PropertyChanged;
            if (Transaction.ReloadTransaction != null)
            {
                Transaction.ReloadTransaction.Offline = true;
            }
            creditHandler.ReloadOffline(Transaction);
            sessionService.ActivityAlert("TransactionWentOffline", 
                string.Format("TransactionID: {0} Method:{1} Amount:{2}",
                    Transaction.Id,
                    Transaction.TransactionMethod.ToString(),
                    Transaction.ReloadAmount.ToString("c")));
            Completed?.Invoke(this, EventArgs.Empty);

        }

        public void SetTransactionTimedOut()
        {
            logger.Warn("StoredValueCreditReloadActivity SetTransactionTimedOut - Reload via CC timed out, OfflineCC disabled");
            Transaction.PropertyChanged -= Transaction_PropertyChanged;
            // String concatenation treats a null TransactionResult as empty, so this appends to
            // any existing text.
            Transaction.TransactionResult += "Reload via CC timed out, Transaction cancelled";
            if (Transaction.ReloadTransaction != null)
            {
                // The nested reload transaction is marked ERROR and saved before its refund is
                // submitted.
                Transaction.ReloadTransaction.Status = CreditHandlerTransactionStatus.ERROR;
                Transaction.ReloadTransaction.SaveToDb();
                var reloadTransaction = new TransactionDto
                {
                    TransactionType = TransactionType.REFUND,
                    TransactionId = Transaction.ReloadTransaction.TransactionId2,
                    Sale = Transaction.Sale
                };
                creditHandler.SubmitTransaction(reloadTransaction);
            }
            // If setting Status raises PropertyChanged, the handler is already detached, so the
            // refund path in Transaction_PropertyChanged does not run a second time.
            Transaction.Status = CreditHandlerTransactionStatus.ERROR;
            Transaction.SaveToDb();
            this.Completed?.Invoke(this, EventArgs.Empty);
        }
        
        public void Complete()
        {
            // After this, new SetInfoTransaction and SetReloadAmount calls and a Focus are needed
            // before the next reload.
            this.IsCompleted = true;
            this.infoTransaction = null;
            this.reloadAmount = 0.00M;
            this.Transaction = null;
        }
    }
}
