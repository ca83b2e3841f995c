/*
 * Runs a cash payment for the cart. Each bill the validator accepts is credited at once to the UCB
 * monitor and held in a list. On Checkout, acceptance stops and the credit is reduced by the cart
 * total, or zeroed. The Sale is then built, the transaction is saved as successful, and the
 * shopping activity completes. The held bills are written to the database last. BeginTransaction
 * must run before bills arrive and before Checkout, because it creates the bill list and the
 * transaction id they use. SetTransactionTimedOut is the other way out: it saves a failed
 * transaction instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CreditHandler;
using DeviceService;
using DeviceService.Devices;
using Kiosk.Database;
using NLog;
using ShoppingCartService;
using UCBMonitorService;
using Kiosk.Configuration;

namespace SessionService
{
    public class CashCheckoutActivity : iCashCheckoutActivity
    {
        private const string ACTIVITY_NAME = "CashCheckoutActivity";
        private static Logger logger = LogManager.GetCurrentClassLogger();



        // Holds list of bills inserted until completed to be saved at once instead of one by one
        private List<Bill> bills;

        iSessionService sessionService;
        iDeviceService deviceService;
        iBillValidator billValidator;
        iShoppingCartService shoppingCartService;
        iUCBMonitorService UCBMonitorService;
        KioskConfiguration configuration;

        public event EventHandler<TransactionDto> CheckoutFailed;
        public event EventHandler<TransactionDto> CheckoutSuccess;
        public event EventHandler<TransactionDto> BillInserted;
        public event EventHandler Completed;

        public TransactionDto Transaction { get; set; }
        public bool IsFocused { get; set; }
        public bool IsCompleted { get; set; }
        public bool HasTimer { get { return true; } }

        public CashCheckoutActivity(iSessionService session, iDeviceService devSvc, iCreditHandlerService creditHandler, iShoppingCartService cartSvc, iUCBMonitorService ucb, KioskConfiguration configuration)
        {
            this.sessionService = session;
            this.deviceService = devSvc;
            this.shoppingCartService = cartSvc;
            this.UCBMonitorService = ucb;
            this.configuration = configuration;
            // Starts as completed; Focus clears the flag and Complete sets it again, so an
            // activity that was never focused reads as finished.
            this.IsCompleted = true;
        }

        public void Focus()
        {
            logger.Info($"CashCheckoutActivity Focus - Attaching BV");
            IsFocused = true;
            IsCompleted = false;
        }

        public void Unfocus()
        {
            logger.Info($"CashCheckoutActivity Unfocus - Detaching BV");
            IsFocused = false;
            // DisableAcceptance checks for a null validator, so Unfocus is harmless even if
            // acceptance was never enabled.
            DisableAcceptance();
        }

        public void BeginTransaction(TransactionDto transaction)
        {
            Transaction = transaction;
            // The id is the local start time in whole Unix seconds, as text; held bills copy it so
            // they can be matched to this transaction later.
            Transaction.TransactionId = new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds().ToString();
            Transaction.TransactionData = "CASH PURCHASE";
            // A fresh list per transaction; the bill handler and SaveBillsToDB both dereference
            // it, so BeginTransaction has to run first.
            bills = new List<Bill>();
            Transaction.TransactionMethod = TransactionMethod.Cash;
        }

        public void EnableAcceptance()
        {
            // The validator is fetched again on each call and kept in the field so
            // DisableAcceptance can unhook the same instance.
            billValidator = deviceService.GetDevice<iBillValidator>();
            billValidator.BillInserted += BillValidator_BillInserted;
            billValidator.EnableAcceptance();
        }

        public void DisableAcceptance()
        {
            if (billValidator != null)
            {
                billValidator.DisableAcceptance();
                billValidator.BillInserted -= BillValidator_BillInserted;
            }
        }

        void BillValidator_BillInserted(object sender, BillValidatorEventArgs e)
        {
            sessionService.ActivityDetected(this, $"CashCheckoutActivity OnActivity - Bill Inserted");

            // Credit rises immediately on insertion, but the Bill row is only buffered and reaches
            // the database after Checkout.
            this.UCBMonitorService.AddCredit(e.Denomination);
            bills.Add(new Bill { Denomination = e.Denomination, AcceptedDate = DateTime.Now, TransactionId = Transaction.TransactionId });
            BillInserted?.Invoke(this, Transaction);
        }

        public decimal GetAvailableCredit()
        {
            return this.UCBMonitorService.Credit;
        }


        private void SaveBillsToDB()
        {

            // With no bills inserted, no database context is opened at all.
            if (bills.Any())
            {
                using (var db = new EfDbContext())
                {
                    foreach (var bill in bills)
                    {
                        // A bill already stored with the same AcceptedDate and Denomination is
                        // logged and skipped; every other bill is added, and one SaveChanges
                        // writes them together.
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

        public void Complete()
        {
            IsCompleted = true;
            // Clearing Transaction means Checkout or SetTransactionTimedOut need a new
            // BeginTransaction before they can run again.
            Transaction = null;
        }

        public void Checkout()
        {
            // Acceptance stops here so no bill can arrive while credit is read and settled.
            Unfocus();
            decimal availableCredit = this.UCBMonitorService.Credit;
            // The total is computed with the kiosk configuration, the same object later passed to
            // ApplyTieredPricing.
            decimal cartTotal = shoppingCartService.GetShoppingCart().GetShoppingCartTotal(configuration).Total;

            // Configuration to make cash payments just zero out the amount,
            // so that zero change is given in any cash transactions
            if (configuration.CreditHandlerCashCheckoutZeroChange)
            {
                // Whatever was inserted, remaining credit becomes zero, so no change is left for
                // the customer.
                this.UCBMonitorService.AdjustCredit(0.00M);
            }
            else
            {
                // Example: credit 20.00 and total 12.50 leave 7.50 as credit; credit equal to or
                // below the total sets it to 0.00.
                if (availableCredit > cartTotal)
                {
                    availableCredit -= cartTotal;
                    this.UCBMonitorService.AdjustCredit(availableCredit);
                }
                else
                {
                    this.UCBMonitorService.AdjustCredit(0.00M);
                }
            }


            // Build Sale record
            Transaction.Sale = new Sale
            {
                TransactionDate = DateTime.Now,
                TransactionId = Transaction.TransactionId,
                SaleItems = shoppingCartService.GetShoppingCart().ToSaleItems(),
                PaymentTypeId = PaymentType.Cash
            };

            // Runs after Sale is assigned, since the pricing is applied to the transaction that
            // now carries its sale items.
            Transaction.ApplyTieredPricing(configuration);

            sessionService.ActivityDetected(this, $"CashCheckout");

            // The cash path sets the status directly; nothing is submitted to a credit handler.
            Transaction.Status = CreditHandlerTransactionStatus.Successful;
            Transaction.SaveSalesToDB();

            Transaction.SaveToDb();

            logger.Info($"CashCheckoutActivity Transaction Success - marking complete");

            CheckoutSuccess?.Invoke(this, Transaction);
            sessionService.Complete(sessionService.GetActivity<iShoppingActivity>(false), null);
            Completed?.Invoke(this, EventArgs.Empty);

            // Bills are saved only after success events and session completion, then the list is
            // emptied so a later save cannot repeat them.
            SaveBillsToDB();
            bills.Clear();
        }


        public void SetTransactionTimedOut()
        {
            logger.Warn($"CashCheckoutActivity SetTransactionTimedOut - Cash Insert Timed Out");

            // A timeout saves the transaction as failed; held bills are neither saved nor cleared
            // here, and the credit is left untouched.
            Transaction.Status = CreditHandlerTransactionStatus.Failed;
            Transaction.SaveToDb();
            CheckoutFailed?.Invoke(this, Transaction);
            Completed?.Invoke(this, EventArgs.Empty);
        }
    }
}
