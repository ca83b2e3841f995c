/*
 * Reloads a stored value account from a credit card. Focus creates an empty RELOAD transaction
 * paid by CARD and attaches the card reader and any swipe-capable credit client.
 * SetInfoTransaction and SetReloadAmount must both come before the swipe, which fills the
 * transaction and raises ValidMsrSwipe. Reload then detaches the readers and submits, and the
 * Status change raises CreditReloadSuccess or CreditReloadFailure, then Completed. SetOffline and
 * SetTransactionTimedOut end the step by other routes, and a recorded card transaction is answered
 * with a REVERSAL on timeout, or on failure when it succeeded.
 */
using System;
using System.ComponentModel;
using CreditHandler;
using DeviceService;
using DeviceService.Devices;
using NLog;
using SessionService;

namespace Kiosk.Ui.Activities
{
    public class StoredValueCreditReloadActivity : iStoredValueCreditReloadActivity, iSessionActivity
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        #region Fields

        private const string ACTIVITY_NAME = "StoredValueCreditReload";
        private TransactionDto infoTransaction;
        /// <summary>
        /// The amount chosen on screen. Zero, as after Complete, causes every swipe to be rejected.
        /// </summary>
        private decimal reloadAmount;
        private iSessionService sessionService;
        private iDeviceService deviceService;
        private iCreditHandlerService creditHandler;
        /// <summary>
        /// Kept so Unfocus and SetReloadAmount act on the reader that Focus attached to.
        /// </summary>
        private iCardReader magneticStripeReader;

        #endregion

        #region Properties

        public event EventHandler<TransactionDto> CreditReloadSuccess;
        public event EventHandler<TransactionDto> CreditReloadFailure;
        public event EventHandler ValidMsrSwipe;
        public event EventHandler Completed;
        public event EventHandler<CardReadErrorTypes> CardReadError;


        public TransactionDto Transaction { get; set; }
        public bool IsCompleted { get; set; }
        public bool IsFocused { get; set; }

        #endregion

        #region Constructors

        public StoredValueCreditReloadActivity(iSessionService sessionService, iDeviceService deviceService, iCreditHandlerService creditHandler)
        {
            this.deviceService = deviceService;
            this.creditHandler = creditHandler;
            this.sessionService = sessionService;
            // Starts as completed; Focus clears this and Complete sets it again.
            IsCompleted = true;
        }

        #endregion
        #region Events

        public void Focus()
        {
            logger.Info("StoredValueCreditReloadActivity Focus - Attaching MSR");
            IsFocused = true;
            IsCompleted = false;
            magneticStripeReader = deviceService?.GetDevice<iCardReader>();
            magneticStripeReader.CardRead += this.MagneticStripeReader_MagstripeScanned;
            magneticStripeReader.CardReadError += this.MagneticStripeReader_CardReadError;
            // Each Focus replaces Transaction with an empty one, so swipes from an earlier visit
            // are not reused.
            Transaction = new TransactionDto()
            {
                TransactionType = TransactionType.RELOAD,
                TransactionMethod = TransactionMethod.CARD
            };
            if (creditHandler.Client is iCreditHandlerSwipe castMsr)
            {
                if (castMsr != null)
                    castMsr.CardSwiped += this.MagneticStripeReader_MagstripeScanned;
            }
        }

        /// <summary>
        /// A read error ends the step: listeners get the error type, then Completed is raised.
        /// </summary>
        private void MagneticStripeReader_CardReadError(object sender, CardReadErrorTypes e)
        {
            CardReadError?.Invoke(this, e);
            Completed?.Invoke(this, EventArgs.Empty);
        }

        public void Unfocus()
        {
            IsFocused = false;
            logger.Info("StoredValueCreditReloadActivity Unfocus - Detaching MSR");
            magneticStripeReader.CardRead -= this.MagneticStripeReader_MagstripeScanned;
            magneticStripeReader.CardReadError -= this.MagneticStripeReader_CardReadError;
            // Readers with EMV support have it stopped here, matching StartEmv in SetReloadAmount.
            if (magneticStripeReader is iEmvReader plMsr)
            {
                if (plMsr != null)
                    plMsr.StopEmv();
            }
            if (creditHandler.Client is iCreditHandlerSwipe castMsr)
            {
                if (castMsr != null)
                    castMsr.CardSwiped -= this.MagneticStripeReader_MagstripeScanned;
            }
        }

        #endregion
        #region Methods

        public void SetInfoTransaction(TransactionDto infoTransaction)
        {
            this.infoTransaction = infoTransaction;
        }

        public void SetReloadAmount(decimal reloadAmount)
        {
            this.reloadAmount = reloadAmount;
            // EMV starts only once an amount is known, while other readers take swipes from Focus
            // onward. A second call replaces the amount and calls StartEmv again.
            if (magneticStripeReader is iEmvReader plMsr)
            {
                if (plMsr != null)
                    plMsr.StartEmv();
            }
        }

        public void Reload()
        {
            // Unfocus runs first so no further swipe can change the transaction while it is
            // processed. Reload relies on ValidMsrSwipe having been raised, since only a valid
            // swipe fills the card data and amount.
            Unfocus();
            Transaction.PropertyChanged += this.Transaction_PropertyChanged;
            creditHandler.SubmitTransaction(Transaction);
        }




        #endregion

        #region Device Event Handlers

        private void MagneticStripeReader_MagstripeScanned(object sender, CardData cardData)
        {
            sessionService.ActivityDetected(this, GetType().Name + " MagstripeScanned");
            var isValidCard = creditHandler.GetCardDataType(cardData);
            // Both conditions are needed: a credit card, read from cardData after GetCardDataType,
            // and an amount above zero. Example: with reloadAmount 20.00 a credit swipe sets
            // ReloadAmount to 20.00; with 0 the same swipe is rejected.
            if (cardData.CardType == CardType.Credit && reloadAmount > decimal.Zero)
            {
                logger.Info(GetType().Name + " MagstripeScanned - Valid Credit Card & ReloadAmount - Starting Auth for Amount: " + reloadAmount.ToString("c"));
                Transaction.StoredValueInfo = infoTransaction.StoredValueInfo;
                Transaction.CopyStoredValue(infoTransaction);
                // Each valid swipe is appended, so repeated swipes before Reload leave several
                // entries.
                Transaction.CardSwipes.Add(cardData);
                Transaction.ReloadAmount = reloadAmount;
                ValidMsrSwipe?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                logger.Error(ACTIVITY_NAME + " - MagstripeScanned - Invalid Card Type " + cardData.CardType.ToString() + " or reload amount not yet specified");

                // On rejection the swipe-capable client is told to clear its swipe.
                if (creditHandler.Client is iCreditHandlerSwipe castlePayDevice)
                {
                    if (castlePayDevice != null)
                        castlePayDevice.ClearCardSwipe();
                }

            }
        }

        #endregion

        #region Transaction Event Handlers

        /// <summary>
        /// Only Status is watched; other statuses leave the handler attached until SUCCESS or
        /// FAILURE.
        /// </summary>
        private void Transaction_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Status")
            {
                if (Transaction.Status == CreditHandlerTransactionStatus.SUCCESS)
                {
                    // The result event goes out before detaching and before Completed, so
                    // listeners see the outcome before the step ends.
                    CreditReloadSuccess?.Invoke(this, (TransactionDto)sender);
                    Transaction.PropertyChanged -= this.Transaction_PropertyChanged;
                    Completed?.Invoke(this, EventArgs.Empty);
                }
                else if (Transaction.Status == CreditHandlerTransactionStatus.FAILURE)
                {
                    CreditReloadFailure?.Invoke(this, (TransactionDto)sender);
                    Transaction.PropertyChanged -= this.Transaction_PropertyChanged;

                    //void authorization
                    if (Transaction.ReloadTransaction != null && Transaction.ReloadTransaction.Status == CreditHandlerTransactionStatus.SUCCESS)
                    {
                        // A ReloadTransaction that succeeded means the card part went through
                        // although the reload as a whole failed. The REVERSAL is keyed by its
                        // TransactionId2 with the same Sale and is submitted with no status
                        // handler, so its outcome does not affect this step.
                        var voidAuthorizationTransaction = new TransactionDto()
                        {
                            TransactionType = TransactionType.REVERSAL,
                            TransactionId = Transaction.ReloadTransaction.TransactionId2,
                            Sale = Transaction.Sale
                        };
                        creditHandler.SubmitTransaction(voidAuthorizationTransaction);
                    }
                    Completed?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public void SetOffline()
        {
            // Marks the reload and any card transaction offline and detaches, so a late processor
            // answer raises no events, before handing it to ReloadOffline.
            Transaction.Offline = true;
            Transaction.PropertyChanged -= this.Transaction_PropertyChanged;
            if (Transaction.ReloadTransaction != null)
            {
                Transaction.ReloadTransaction.Offline = true;
            }
            creditHandler.ReloadOffline(Transaction);
            sessionService.ActivityAlert(AlertType.TransactionWentOffline.ToString(), String.Format("TransactionID: {0} Method:{1} Amount:{2}", Transaction.Id, Transaction.TransactionMethod.ToString(), Transaction.ReloadAmount.ToString("c")));
            Completed?.Invoke(this, EventArgs.Empty);
        }

        public void SetTransactionTimedOut()
        {
            logger.Warn("StoredValueCreditReloadActivity SetTransactionTimedOut - Reload via CC timed out, OfflineCC disabled");
            // Detached first, so setting FAILURE below raises no CreditReloadFailure and no second
            // REVERSAL from the handler.
            Transaction.PropertyChanged -= this.Transaction_PropertyChanged;
            Transaction.TransactionResult += "Reload via CC timed out, Transaction cancelled";
            if (Transaction.ReloadTransaction != null)
            {
                // Unlike the failure handler, this sends a REVERSAL for any existing
                // ReloadTransaction whatever its status, after marking and saving it as failed.
                Transaction.ReloadTransaction.Status = CreditHandlerTransactionStatus.FAILURE;
                Transaction.ReloadTransaction.SaveToDb();
                var voidAuthorizationTransaction = new TransactionDto()
                {
                    TransactionType = TransactionType.REVERSAL,
                    TransactionId = Transaction.ReloadTransaction.TransactionId2,
                    Sale = Transaction.Sale
                };
                creditHandler.SubmitTransaction(voidAuthorizationTransaction);
            }
            // The reload itself is saved as FAILURE, with the timeout text appended to any earlier
            // result.
            Transaction.Status = CreditHandlerTransactionStatus.FAILURE;
            Transaction.SaveToDb();
            Completed?.Invoke(this, EventArgs.Empty);
        }

        public bool HasTimer
        {
            get
            {
                return true;
            }
        }

        #endregion

        #region Lifecycle

        public void Complete()
        {
            IsCompleted = true;
            infoTransaction = null;
            // Resetting the amount means a swipe after Complete is rejected until SetReloadAmount
            // runs again.
            reloadAmount = 0;
            if (Transaction != null)
            {
                Transaction.PropertyChanged -= this.Transaction_PropertyChanged;
            }
            // Transaction stays null until the next Focus creates one.
            Transaction = null;

        }

        #endregion
    }
}
