/*
 * Runs a cash reload of a stored value account through the bill validator. The expected order is
 * Focus, SetInfoTransaction, Reload, inserted bills, then EndReload or SetOffline, and finally
 * Complete. Reload builds a Reload transaction from the info transaction, and each accepted bill
 * raises both its reload amount and the card balance. EndReload submits the transaction to the
 * credit handler and watches its Status to raise the success or failure event. Bills are kept in
 * memory and written to the database only in Complete, which also submits an unfinished reload as
 * offline.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using CreditHandler;
using NLog;
using DeviceService;
using System.Threading.Tasks;
using DeviceService.Devices;
using Kiosk.Database;

namespace SessionService
{
    public class StoredValueCashReloadActivity : iStoredValueCashReloadActivity
    {
        public event  EventHandler<TransactionDto> BillInserted;
        public event EventHandler<TransactionDto> CashReloadSuccess;
        public event EventHandler<TransactionDto> CashReloadFailure;
        public event EventHandler Completed;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private TransactionDto transaction;
        private TransactionDto infoTransaction;
        /// <summary>
        /// Bills accepted during the current reload; they are replaced in Reload and persisted,
        /// then cleared, in Complete.
        /// </summary>
        private List<Bill> bills = new List<Bill>();
        private iSessionService sessionService;
        private iDeviceService deviceService;
        private iCreditHandlerService creditHandler;
        private iBillValidator billValidator;
        /// <summary>
        /// Set true by the first accepted bill and false by EndReload and Complete; Complete uses
        /// it to detect bills that were inserted without EndReload being called.
        /// </summary>
        private bool canSubmit;

        public bool IsCompleted { get; set; }
        public bool IsFocused { get; set; }
        public bool IsAcceptanceEnabled { get; set; }
        public bool HasTimer => true;

        public StoredValueCashReloadActivity(iSessionService sessionService, iDeviceService deviceService, iCreditHandlerService creditHandler)
        {
            this.sessionService = sessionService;
            this.deviceService = deviceService;
            this.creditHandler = creditHandler;
            this.IsCompleted = true;
        }

        public void Unfocus()
        {
            logger.Info("StoredValueCashReloadActivity Unfocus - Detaching BV");
            IsFocused = false;
            // Turns acceptance off before detaching, so the validator stops taking bills once
            // nothing here counts them.
            billValidator.DisableAcceptance();
            billValidator.BillInserted -= BillValidator_BillInserted;
        }

        public void Focus()
        {
            logger.Info("StoredValueCashReloadActivity Focus - Attaching BV");
            billValidator = deviceService.GetDevice<iBillValidator>();
            billValidator.BillInserted += BillValidator_BillInserted;
            IsFocused = true;
            IsCompleted = false;
        }

        public void SetInfoTransaction(TransactionDto infoTransaction)
        {
            this.infoTransaction = infoTransaction;
        }

        public void Reload()
        {
            sessionService.ActivityDetected(this, "StoredValueCashReloadActivity Reload - Attempting to start Reload");
            // Needs SetInfoTransaction to have run with stored value info; otherwise the reload is
            // not started and acceptance stays off.
            if (this.infoTransaction.StoredValueInfo != null)
            {
                
                bills = new List<Bill>();
                // A fresh transaction and bill list are made on each Reload, so amounts from an
                // earlier reload are never carried over.
                transaction = new TransactionDto
                {
                    TransactionType = TransactionType.Reload
                };
                transaction.StoredValueInfo = this.infoTransaction.StoredValueInfo;
                transaction.CopyStoredValue(this.infoTransaction);
                
                transaction.TransactionMethod = TransactionMethod.Cash;
                billValidator.EnableAcceptance();
                IsAcceptanceEnabled = true;
            }
            else
            {
                logger.Error($"StoredValueCashReloadActivity Reload - Missing StoredValueCard Info - Out of Sequence");
            }
        }

        public void EndReload()
        {
            // Blocks the calling thread for two seconds before acceptance is disabled and the
            // handler detached.
            Task.Delay(2000).Wait();
            this.canSubmit = false;
            billValidator.DisableAcceptance();
            billValidator.BillInserted -= BillValidator_BillInserted;
            // A zero amount means no bill was accepted, so nothing is submitted and only Completed
            // is raised.
            if (this.transaction.ReloadAmount > 0)
            {
                // The status handler is attached before submitting, so a Status change raised
                // during SubmitTransaction is still seen.
                transaction.PropertyChanged += Transaction_PropertyChanged;
                creditHandler.SubmitTransaction(transaction);
            }
            else
            {
                Completed?.Invoke(this, EventArgs.Empty);
            }
        }

        private void BillValidator_BillInserted(object sender, BillValidatorEventArgs e)
        {
            sessionService.ActivityDetected(this, $"StoredValueCashReloadActivity BillInserted - Denomination:{e.Denomination:c}");
            
            // Both totals grow by the same amount; for example, a 5 bill then a 10 bill give
            // ReloadAmount 15 and raise Balance by 15.
            transaction.ReloadAmount += e.Denomination;
            transaction.StoredValueInfo.Balance += e.Denomination;
            // The bill is tagged with transaction.Id as text for now; on approval, it is retagged
            // with the credit handler's TransactionId.
            bills.Add(new Bill { Denomination = e.Denomination, AcceptedDate = DateTime.Now , TransactionId = transaction.Id.ToString()});
            canSubmit = true;
            BillInserted?.Invoke(this, transaction);
        }

        private void Transaction_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only Approved and SystemError end the reload. Any other status leaves the handler
            // attached and waiting for a later change.
            if (e.PropertyName == "Status")
            {
                if (transaction.Status == CreditHandlerTransactionStatus.Approved)
                {
                    CashReloadSuccess?.Invoke(this, transaction);
                    this.bills.ForEach(x => x.TransactionId = transaction.TransactionId);

                    transaction.PropertyChanged -= Transaction_PropertyChanged;
                    Completed?.Invoke(this, EventArgs.Empty);
                }

                if (transaction.Status == CreditHandlerTransactionStatus.SystemError)
                {
                    sessionService.ActivityAlert("CashReloadFailure", "StoredValueCashReloadActivity - Cash Reload Failure");
                    CashReloadFailure?.Invoke(this, transaction);
                    transaction.PropertyChanged -= Transaction_PropertyChanged;
                    Completed?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// A bill is skipped when one with the same AcceptedDate and Denomination already exists in
        /// the database; the rest are saved in one SaveChanges call.
        /// </summary>
        private void SaveBillsToDB()
        {
            if (bills.Any())
            {
                using (var db = new EfDbContext())
                {
                    foreach (var bill in this.bills)
                    {
                        // check for query dupication
                        if (db.Bills.Where(x => x.AcceptedDate == bill.AcceptedDate && x.Denomination == bill.Denomination).FirstOrDefault() == null)
                        {
                            db.Bills.Add(bill);
                        }
                        else
                        {
                            logger.Warn($"Duplicate bill - bill {bill.Denomination} {bill.AcceptedDate}");
                        }
                    }
                    db.SaveChanges();
                }
            }
        }

        public decimal GetTotalReloadAmount()
        {
            return this.transaction.ReloadAmount;
        }

        /// <summary>
        /// Marks the reload offline and detaches from Status before handing it to ReloadOffline, so
        /// a later status change raises no success or failure event.
        /// </summary>
        public void SetOffline()
        {
            transaction.Offline = true;
            transaction.PropertyChanged -= Transaction_PropertyChanged;
            creditHandler.ReloadOffline(this.transaction);
            Completed?.Invoke(this, EventArgs.Empty);
        }

        public void Complete()
        {
            // Bills inserted without EndReload are submitted and also recorded offline before the
            // transaction is discarded.
            if (this.canSubmit)
            {
                logger.Warn("StoredValueCashReloadActivity Complete - User has inserted bills but has not indicated they are done - submitting as offline");
                transaction.Offline = true;
                creditHandler.SubmitTransaction(transaction);
                creditHandler.ReloadOffline(this.transaction);
            }
            this.IsCompleted = true;
            this.transaction = null;
            this.infoTransaction = null;
            // Bills are saved after the transaction fields are cleared; this works because the
            // bill objects already carry their TransactionId.
            SaveBillsToDB();
            this.bills.Clear();
            this.canSubmit = false;
        }
    }
}
