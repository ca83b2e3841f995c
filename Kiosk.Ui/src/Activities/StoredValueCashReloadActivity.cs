/*
 * Collects cash for a stored value reload. SetInfoTransaction hands over the earlier balance
 * inquiry, Focus attaches the bill validator, and Reload starts a RELOAD transaction paid in CASH
 * and opens bill acceptance. Each accepted bill raises the amount and the shown balance and is
 * recorded as a Bill. EndReload closes acceptance and submits, and the Status change raises
 * CashReloadSuccess or CashReloadFailure followed by Completed. Complete closes the step: it
 * submits bills that were never ended, writes the Bill rows to the database and resets all state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using CreditHandler;
using Kiosk.Database;
using DeviceService;
using DeviceService.Devices;
using NLog;
using SessionService;
namespace Kiosk.Ui.Activities
{
    public class StoredValueCashReloadActivity : iStoredValueCashReloadActivity, iSessionActivity
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The reload being built; created by Reload and dropped by Complete.
        /// </summary>
        private TransactionDto transaction;
        /// <summary>
        /// The balance inquiry whose StoredValueInfo identifies the account; Reload refuses to
        /// start without it.
        /// </summary>
        private TransactionDto infoTransaction;
        /// <summary>
        /// Bills accepted since the last Reload, kept in memory until Complete writes them.
        /// </summary>
        private List<Bill> bills;
        private iSessionService sessionService;
        private iDeviceService deviceService;
        private iCreditHandlerService creditHandler;
        private iBillValidator billValidator;
        /// <summary>
        /// Set by each accepted bill and cleared by EndReload or Complete, so Complete can tell
        /// when bills were taken but never submitted.
        /// </summary>
        private bool canSubmit = false;

        public event EventHandler<TransactionDto> BillInserted;
        public event EventHandler<TransactionDto> CashReloadSuccess;
        public event EventHandler<TransactionDto> CashReloadFailure;
        public event EventHandler Completed;
        public bool IsCompleted { get; set; }

        public bool IsFocused { get; set; }

        public bool IsAcceptanceEnabled { get; set; }

        public StoredValueCashReloadActivity(iSessionService sessionService, iDeviceService deviceService, iCreditHandlerService creditHandler)
        {
            this.sessionService = sessionService;
            this.deviceService = deviceService;
            this.creditHandler = creditHandler;
            IsCompleted = true;
        }

        public void Unfocus()
        {
            logger.Info("StoredValueCashReloadActivity Unfocus - Detaching BV");
            IsFocused = false;
            // Acceptance is turned off as well as the handler removed, so leaving the screen stops
            // the validator taking bills.
            billValidator.DisableAcceptance();
            billValidator.BillInserted -= this.BillValidator_BillInserted;
        }


        public void Focus()
        {
            logger.Info("StoredValueCashReloadActivity Focus - Attaching BV");
            // The validator is looked up here, so Focus must run before Reload, EndReload or
            // Unfocus, which all use it.
            billValidator = deviceService.GetDevice<iBillValidator>();
            billValidator.BillInserted += this.BillValidator_BillInserted;
            IsFocused = true;
            IsCompleted = false;
        }

        public void SetInfoTransaction(TransactionDto infoTransaction)
        {
            this.infoTransaction = infoTransaction;
        }

        public void Reload()
        {
            sessionService.ActivityDetected(this, GetType().Name + " " + MethodBase.GetCurrentMethod().Name + " - Attempting to start Reload");
            // A null StoredValueInfo means no successful inquiry preceded this, so no transaction
            // is built and acceptance stays closed.
            if (infoTransaction.StoredValueInfo != null)
            {
                // Each Reload starts a new bill list and a new transaction, replacing any from an
                // earlier call.
                bills = new List<Bill>();
                transaction = new TransactionDto() { TransactionType = TransactionType.RELOAD };
                transaction.StoredValueInfo = infoTransaction.StoredValueInfo;
                transaction.CopyStoredValue(infoTransaction);
                transaction.TransactionMethod = TransactionMethod.CASH;
                // Acceptance opens only after the transaction exists, since each inserted bill is
                // added to it.
                billValidator.EnableAcceptance();
                IsAcceptanceEnabled = true;
            }
            else
            {
                logger.Error(GetType().Name + " " + MethodBase.GetCurrentMethod().Name + " - Missing StoredValueCard Info - Out of Sequence");
            }
        }

        public void EndReload()
        {
            // Blocks the calling thread for two seconds before closing acceptance. The bill
            // handler stays attached meanwhile, so a bill reported in that time is still counted.
            Task.Delay(2000).Wait();
            canSubmit = false;
            billValidator.DisableAcceptance();
            billValidator.BillInserted -= this.BillValidator_BillInserted;
            // With no money taken nothing is submitted and the step ends at once; otherwise
            // Completed waits for the processor's answer.
            if (transaction.ReloadAmount > 0m)
            {
                transaction.PropertyChanged += this.Transaction_PropertyChanged;
                creditHandler.SubmitTransaction(transaction);
            }
            else
            {
                Completed?.Invoke(this, EventArgs.Empty);
            }
        }

        #region Events

        private void BillValidator_BillInserted(object sender, BillValidatorEventArgs e)
        {
            sessionService.ActivityDetected(this, GetType().Name + " BillInserted - Denomination:" + e.Denomination.ToString("c"));
            // Example: a balance of 10.00 with a 5 and then a 20 inserted gives ReloadAmount 25.00
            // and Balance 35.00. Listeners see this through BillInserted before any processor
            // call.
            transaction.ReloadAmount = transaction.ReloadAmount + e.Denomination;
            transaction.StoredValueInfo.Balance += e.Denomination;
            bills.Add(new Bill()
            {
                Denomination = e.Denomination,
                AcceptedDate = DateTime.Now,
                TransactionId = transaction.Id.ToString()
            });
            canSubmit = true;
            BillInserted?.Invoke(this, transaction);
        }
        private void Transaction_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Status")
            {
                if (transaction.Status == CreditHandlerTransactionStatus.SUCCESS)
                {
                    CashReloadSuccess?.Invoke(this, transaction);
                    // On success the bills are re-keyed to the processor's TransactionId. On
                    // failure they keep the local key, which Complete resolves later.
                    bills.ForEach(x => x.TransactionId = transaction.TransactionId);
                    transaction.PropertyChanged -= this.Transaction_PropertyChanged;
                    Completed?.Invoke(this, EventArgs.Empty);
                }
                else if (transaction.Status == CreditHandlerTransactionStatus.FAILURE)
                {
                    sessionService.ActivityAlert(AlertType.CashReloadFailure.ToString(), "StoredValueCashReloadActivity - Cash Reload Failure");
                    CashReloadFailure?.Invoke(this, transaction);
                    transaction.PropertyChanged -= this.Transaction_PropertyChanged;
                    Completed?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        #endregion

        private void SaveBillsToDB()
        {
            // Nothing is written when no Reload ran or no bill was taken.
            if (bills?.Any() == true)
            {
                using (var context = new EfDbContext())
                {
                    foreach (var bill in bills)
                    {
                        // A bill is skipped when a stored row already has the same AcceptedDate
                        // and Denomination, so saving the same list twice adds no duplicates.
                        if (context.Bills.Where(x => x.AcceptedDate == bill.AcceptedDate && x.Denomination == bill.Denomination).FirstOrDefault() == null)
                        {
                            context.Bills.Add(bill);
                        }
                        else
                        {
                            logger.Warn(string.Format("Duplicate bill - bill {0} {1}", bill.Denomination, bill.AcceptedDate));

                        }
                    }
                    // A single SaveChanges writes every new bill together.
                    context.SaveChanges();
                }
            }
        }


        public decimal GetTotalReloadAmount()
        {
            return transaction.ReloadAmount;
        }

        public void SetOffline()
        {
            // Detached first so a late processor answer raises neither CashReloadSuccess nor
            // CashReloadFailure; the reload goes to the offline path instead.
            transaction.Offline = true;
            transaction.PropertyChanged -= this.Transaction_PropertyChanged;
            creditHandler.ReloadOffline(transaction);
            Completed?.Invoke(this, EventArgs.Empty);
        }

        public bool HasTimer
        {
            get
            {
                return true;
            }
        }

        #region Lifecycle

        public void Complete()
        {
            // canSubmit still true means bills were accepted but EndReload never ran. That money
            // is submitted marked offline and also passed to ReloadOffline.
            if (canSubmit)
            {
                logger.Warn("StoredValueCashReloadActivity Complete - User has inserted bills but has not indicated they are done - submitting as offline");
                transaction.Offline = true;
                creditHandler.SubmitTransaction(transaction);
                creditHandler.ReloadOffline(transaction);
            }
            IsCompleted = true;
            // Bills a success did not re-key (taken before the transaction was saved, so under Id
            // 0) are filed under its local Id, which it has once submitted.
            bills?.Where(x => x.TransactionId == "0").ToList().ForEach(x => x.TransactionId = transaction.Id.ToString());
            if (transaction != null)
            {
                transaction.PropertyChanged -= this.Transaction_PropertyChanged;
            }
            // Bills are re-keyed before the transaction is dropped and saved before the list is
            // cleared; reordering either step would lose their link or the rows.
            transaction = null;
            infoTransaction = null;
            SaveBillsToDB();
            bills?.Clear();
            canSubmit = false;
        }

        #endregion
    }
}
