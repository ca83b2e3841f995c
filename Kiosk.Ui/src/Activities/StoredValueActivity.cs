/*
 * Runs the balance lookup step of a kiosk session. Focus subscribes to each input device and
 * Unfocus unsubscribes from the same instances. Every accepted read builds a new TransactionDto
 * through SetTransaction and submits it with GetInfo. The processor's answer arrives later as a
 * PropertyChanged on Status, which the handler turns into a single success or failure event before
 * detaching. SetOffline ends the lookup from a locally held balance instead, and Complete drops
 * the transaction so the next session starts empty.
 */
using System;
using Kiosk.Database;
using CreditHandler;
using CreditHandler.Helpers;
using DeviceService;
using DeviceService.Devices;
using FingerprintService;
using NLog;
using SessionService;
using System.ComponentModel;


namespace Kiosk.Ui.Activities
{
    /// <summary>
    /// Balance lookup screen. Listens to the barcode scanner, card reader, fingerprint scanner,
    /// payment terminal and any swipe-capable credit client while focused, and turns each read into
    /// a BALANCE_INQUIRY transaction whose result is reported through GetInfoSuccess or
    /// GetInfoFailure.
    /// </summary>
    public class StoredValueActivity : iStoredValueActivity, iSessionActivity
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        #region Members

        public event EventHandler Completed;
        public event EventHandler<string> InvalidBarcode;
        public event EventHandler<TransactionDto> GetInfoSuccess;
        public event EventHandler<TransactionDto> GetInfoFailure;
        /// <summary>
        /// The inquiry currently watched for a status change. Only SetTransaction and Complete
        /// replace it, and it is null between Complete and the next accepted read.
        /// </summary>
        public TransactionDto Transaction { get; private set; }

        #endregion

        #region Constructors

        public bool IsFocused { get; set; }
        public bool IsCompleted { get; set; }

        private iSessionService sessionService;
        private iDeviceService deviceService;
        private iCreditHandlerService creditHandler;
        private iFingerprintService fingerprintService;
        private iFingerprintScanner fingerPrintScanner;
        private iCardReader magneticStripeReader;
        private iBarcodeScanner barcodeScanner;
        private iNayaxTerminal nayaxTerminal;
        /// <summary>
        /// True only while an info session started by NayaxTerminal_StartSession has not yet
        /// produced a card read, so Unfocus knows whether the terminal must be told to cancel.
        /// </summary>
        private bool nayaxOpenSession = false;


        public StoredValueActivity(iSessionService sessionService, iDeviceService deviceService, iCreditHandlerService creditHandler, iFingerprintService fingerprintService)
        {
            this.sessionService = sessionService;
            this.deviceService = deviceService;
            this.creditHandler = creditHandler;
            this.fingerprintService = fingerprintService;
            // Starts as completed; Focus clears this when the screen becomes active and Complete
            // sets it again.
            IsCompleted = true;
        }

        #endregion
        #region Events

        /// <summary>
        /// Each subscription here has a matching unsubscription in Unfocus, and the devices are
        /// cached in fields so Unfocus detaches from the same instances. Calling Focus twice
        /// without Unfocus attaches each handler twice, so each read would be handled twice.
        /// </summary>
        public void Focus()
        {
            IsFocused = true;
            IsCompleted = false;
            logger.Info("StoredValueActivity - Attaching BCS/MSR/FP");
            barcodeScanner = deviceService?.GetDevice<iBarcodeScanner>();
            barcodeScanner.BarcodeScanned += this.BarcodeScanner_BarcodeScanned;

            magneticStripeReader = deviceService?.GetDevice<iCardReader>();
            magneticStripeReader.CardRead += this.MagneticStripeReader_MagstripeScanned;

            fingerPrintScanner = deviceService?.GetDevice<iFingerprintScanner>();
            fingerPrintScanner.FingerprintScanned += this.FingerPrintScanner_FingerPrintScanned;

            nayaxTerminal =deviceService.GetDevice<iNayaxTerminal>();
            nayaxTerminal.CardRead += this.NayaxTerminal_CardRead;

            // A credit client that takes swipes feeds the same handler as the card reader, so a
            // stored value card swiped on either device starts the same inquiry.
            if (creditHandler.Client is iCreditHandlerSwipe castMsr)
            {
                if (castMsr != null)
                    castMsr.CardSwiped += this.MagneticStripeReader_MagstripeScanned;
            }
        }

        /// <summary>
        /// A mock terminal gets no info session, so nayaxOpenSession stays false and Unfocus never
        /// calls CancelSession on it.
        /// </summary>
        public void NayaxTerminal_StartSession()
        {
            if (!(nayaxTerminal is MockNayaxTerminal))
            {
                nayaxTerminal.InfoSession();
                nayaxOpenSession = true;
            }
        }

        /// <summary>
        /// A Nayax read becomes a token lookup, with the card number as Token. The open session
        /// flag is cleared first because the read ends that session, so Unfocus will not cancel it.
        /// </summary>
        private void NayaxTerminal_CardRead(object sender, string cardNumber)
        {
            sessionService.ActivityDetected(this, GetType().Name + " NayaxCardRead");
            nayaxOpenSession = false;
            // Exceptions are logged and not rethrown, so a failed build or submission does not
            // propagate into the terminal's event dispatch.
            try
            {
                SetTransaction(new TransactionDto()
                {
                    TransactionType = TransactionType.BALANCE_INQUIRY,
                    TransactionMethod = TransactionMethod.TOKEN
                    ,Token = cardNumber
                });
                    GetInfo();

            }
            catch (Exception ex)
            {
                logger.Error(ex, GetType().Name + " MagStripeScanned - An unhandled exception has occurred");
            }
        }

        /// <summary>
        /// Does not change IsCompleted or Transaction. A pending inquiry keeps its status handler
        /// and can still raise GetInfoSuccess or GetInfoFailure after the screen loses focus.
        /// </summary>
        public void Unfocus()
        {
            IsFocused = false;
            logger.Info("StoredValueActivity Unfocus - Detaching BCS/MSR/FP from Stored Value Activity");
            barcodeScanner.BarcodeScanned -= this.BarcodeScanner_BarcodeScanned;
            magneticStripeReader.CardRead -= this.MagneticStripeReader_MagstripeScanned;
            fingerPrintScanner.FingerprintScanned -= this.FingerPrintScanner_FingerPrintScanned;
            // Cancels only a session still waiting for a card; after a read the flag is already
            // false.
            if (nayaxOpenSession)
            {
                nayaxTerminal.CancelSession();
                nayaxOpenSession = false;
            }
            nayaxTerminal.CardRead -= this.NayaxTerminal_CardRead;
            if (creditHandler.Client is iCreditHandlerSwipe castMsr)
            {
                if (castMsr != null)
                    castMsr.CardSwiped -= this.MagneticStripeReader_MagstripeScanned;
            }
        }
        #endregion
        #region Methods

        /// <summary>
        /// Needs a current Transaction, as every step below dereferences it.
        /// </summary>
        public void SetOffline()
        {
            // Detaches before setting Status below. Otherwise the SUCCESS or FAILURE status set
            // here would raise GetInfoSuccess or GetInfoFailure as if the processor had answered.
            Transaction.Offline = true;
            Transaction.PropertyChanged -= this.Transaction_PropertyChanged;
            sessionService.ActivityAlert(AlertType.TransactionWentOffline.ToString(), String.Format("TransactionID: {0} Method:{1} AccountInfo"
                , Transaction.Id
                , Transaction.TransactionMethod.ToString()));
            // Looks the balance up locally by the stored value card number of the current
            // transaction; a null result means no offline balance is available.
            var offlineBalance = creditHandler.GetOfflineBalance(Transaction.GetStoredValueCardNumber());
            // Cleared first so a failed lookup leaves no earlier balance on the transaction.
            Transaction.StoredValueInfo = null;
            if (offlineBalance != null)
            {
                Transaction.StoredValueInfo = offlineBalance.ToAccountInfo();
                // Appended rather than assigned, so any result text already recorded stays ahead
                // of it.
                Transaction.TransactionResult += "Offline Balance retreival succeeded";
                Transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
            }
            else
            {
                Transaction.TransactionResult += "Offline Balances Disabled/Failed";
                Transaction.Status = CreditHandlerTransactionStatus.FAILURE;
            }
            // Saved after Status is set so the stored row carries the final outcome. Because the
            // handler was detached, callers read the result from Transaction rather than from an
            // event.
            Transaction.SaveToDb();
        }

        /// <summary>
        /// With reload true, the current transaction is replaced by a fresh BALANCE_INQUIRY that
        /// copies the stored value identity. The balance is then queried again, for example after a
        /// top-up, without reusing a finished transaction and its status.
        /// </summary>
        public void GetInfo(bool reload = false)
        {
            // Activity is reported before any check, so even a call with no transaction records
            // activity.
            sessionService.ActivityDetected(this, GetType().Name + " - GetInfo");
            if (Transaction != null)
            {
                // Clears an offline mark left by SetOffline so the resubmitted inquiry is treated
                // as online.
                Transaction.Offline = false;
                if (reload)
                {
                    var cloneTxn = new TransactionDto() { TransactionType = TransactionType.BALANCE_INQUIRY };
                    cloneTxn.CopyStoredValue(Transaction);
                    // SetTransaction moves the status handler to the clone, so only the clone's
                    // answer raises events and later changes on the old transaction are ignored.
                    SetTransaction(cloneTxn);
                }
                // Submission only starts the request. The answer arrives as a Status change
                // handled by Transaction_PropertyChanged.
                creditHandler.SubmitTransaction(Transaction);
            }
            else
            {
                // Without an earlier read there is nothing to query, so the call only logs.
                logger.Error(GetType().Name + " GetInfo - no existing transaction exists");

            }
        }
        #endregion

        #region Device Event Hanlders

        /// <summary>
        /// Handles swipes from both the card reader and any swipe-capable credit client.
        /// </summary>
        public void MagneticStripeReader_MagstripeScanned(object sender, CardData cardData)
        {
            sessionService.ActivityDetected(this, GetType().Name + " MagStripeScanned");
            try
            {
                var isValidCard = creditHandler.GetCardDataType(cardData);
                // The type is read from cardData after GetCardDataType has been called with it.
                // Only stored value cards start an inquiry; any other card is logged and the
                // current transaction is left as it was.
                if (cardData.CardType == CardType.StoredValue)
                {
                    SetTransaction(new TransactionDto()
                    {
                        TransactionType = TransactionType.BALANCE_INQUIRY,
                        TransactionMethod = TransactionMethod.CARD,
                        CardSwipes = new System.Collections.Generic.List<CardData>() { cardData }
                    });
                    GetInfo();
                }
                else
                    logger.Warn(GetType().Name + " MagStripeScanned - Invalid CardType " + cardData.CardType.ToString());
            }
            catch (Exception ex)
            {
                logger.Error(ex, GetType().Name + " MagStripeScanned - An unhandled exception has occurred");
            }

        }

        public void FingerPrintScanner_FingerPrintScanned(object sender, FingerprintData fingerprintData)
        {
            try
            {
                sessionService.ActivityDetected(this, GetType().Name + " FingerprintScanned");
                logger.Info(GetType().Name + " FingerprintScanned - Fingerprint scanned successfully, performing lookup");

                // Matches the scanned template against enrolled prints; a null result means no
                // match.
                var fingerprint = fingerprintService.IdentifyFingerprint(fingerprintData.Fmd);

                if (fingerprint != null)
                {
                    logger.Info(GetType().Name + " FingerprintScanned - Successful scan & lookup - proceeding to checkout");
                    // The match supplies both the token sent to the processor and its Id as
                    // TokenIdentity.
                    SetTransaction(new TransactionDto()
                    {
                        TransactionType = TransactionType.BALANCE_INQUIRY,
                        TransactionMethod = TransactionMethod.TOKEN,
                        Token = fingerprint.TokenData,
                        TokenIdentity= fingerprint.Id.ToString()
                    });
                    GetInfo();
                }
                else
                {
                    
                    // A failed match still counts as activity but starts no transaction.
                    sessionService.ActivityDetected(this, GetType().Name + " - Fingerprint Lookup Failed");
                    logger.Warn(GetType().Name + " FingerprintScanned - FingerprintScanned - Successful scan, lookup, match failed");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, GetType().Name + " FingerprintScanned - An unhandled exception has occurred");
            }
        }

        public void BarcodeScanner_BarcodeScanned(object sender, string barcode)
        {
            try
            {
                sessionService.ActivityDetected(this, GetType().Name + " - BarcodeScanned");
                // Only barcodes the credit handler recognises as payment barcodes are queried.
                // Others are logged with their value and ignored.
                if (creditHandler.IsBarcodePayment(barcode))
                {
                    logger.Info(GetType().Name + " BarcodeScanned - Account Barcode detected");
                    SetTransaction(new TransactionDto()
                    {
                        TransactionType = TransactionType.BALANCE_INQUIRY,
                        TransactionMethod = TransactionMethod.BARCODE,
                        Barcode = barcode
                    });
                    GetInfo();
                }
                else
                {
                    logger.Warn(GetType().Name + " BarcodeScanned  - Invalid (non-stored value) barcode Scanned " + barcode);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, GetType().Name + " BarcodeScanned - An unhandled exception has occurred");
            }

        }

        #endregion

        #region Transaction Event Handlers

        /// <summary>
        /// The check reads the current Transaction while the event carries sender. They are the
        /// same object because SetTransaction detaches the old transaction before attaching the new
        /// one.
        /// </summary>
        private void Transaction_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Statuses other than SUCCESS and FAILURE are ignored, keeping the handler attached
            // until a final one arrives.
            if (e.PropertyName == "Status")
            {
                if (Transaction.Status == CreditHandlerTransactionStatus.SUCCESS)
                {
                    logger.Info(GetType().Name + " Transaction - GetInfo transaction succeeded");
                    // Detaching before raising means each inquiry reports at most one result, even
                    // if Status changes again afterwards.
                    Transaction.PropertyChanged -= this.Transaction_PropertyChanged;
                    GetInfoSuccess?.Invoke(this, (TransactionDto)sender);
                }
                else if (Transaction.Status == CreditHandlerTransactionStatus.FAILURE)
                {
                    logger.Info(GetType().Name + " Transaction - GetInfo transaction failed");
                    Transaction.PropertyChanged -= this.Transaction_PropertyChanged;
                    GetInfoFailure?.Invoke(this, (TransactionDto)sender);
                }
            }
        }

        /// <summary>
        /// Detaching from the outgoing transaction keeps a late answer to an older inquiry from
        /// raising events for the new one. A null argument is not accepted, since the attach below
        /// dereferences it.
        /// </summary>
        public void SetTransaction(TransactionDto transaction)
        {
            if (Transaction != null)
            {
                Transaction.PropertyChanged -= this.Transaction_PropertyChanged;
            }
            Transaction = transaction;
            Transaction.PropertyChanged += this.Transaction_PropertyChanged;
        }

        /// <summary>
        /// Detaches so no pending answer raises events afterwards. Dropping the transaction means
        /// GetInfo only logs until a new read arrives.
        /// </summary>
        public void Complete()
        {
            IsCompleted = true;
            if (Transaction != null)
            {
                Transaction.PropertyChanged -= this.Transaction_PropertyChanged;
            }
            Transaction = null;
        }

        public bool HasTimer
        {
            get
            {
                return true;
            }
        }

        #endregion
    }
}
