using Kiosk.Database;
using DeviceService;
using DeviceService.Devices;
using CreditHandler;
using NLog;
using ShoppingCartService;
using SessionService;
using System;
using System.Collections.Generic;
using System.Linq;
using UCBMonitorService;
using ConfigurationService;

namespace Kiosk.Ui.Activities
{
    /// <summary>
    /// Defines the <see cref="CashCheckoutActivity" />
    /// </summary>
    public class CashCheckoutActivity : iCashCheckoutActivity
    {
        #region Fields

        /// <summary>
        /// Defines the ACTIVITY_NAME
        /// </summary>
        private const string ACTIVITY_NAME = "CashCheckoutActivity";

        /// <summary>
        /// Defines the logger
        /// </summary>
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Defines the bills
        /// </summary>
        private List<Bill> bills;

        /// <summary>
        /// Defines the sessionService
        /// </summary>
        private iSessionService sessionService;

        /// <summary>
        /// Defines the deviceService
        /// </summary>
        private iDeviceService deviceService;

        /// <summary>
        /// Defines the billValidator
        /// </summary>
        private iBillValidator billValidator;

        /// <summary>
        /// Defines the shoppingCartService
        /// </summary>
        private iShoppingCartService shoppingCartService;

        private iUCBMonitorService UCBMonitorService;

        private iConfigurationService configurationService;

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the Transaction
        /// </summary>
        public TransactionDto Transaction { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether IsFocused
        /// </summary>
        public bool IsFocused { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether IsCompleted
        /// </summary>
        public bool IsCompleted { get; set; }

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
        /// Defines the CheckoutSuccess
        /// </summary>
        public event EventHandler<TransactionDto> CheckoutSuccess;

        /// <summary>
        /// Defines the BillInserted
        /// </summary>
        public event EventHandler<TransactionDto> BillInserted;

        /// <summary>
        /// Defines the Completed
        /// </summary>
        public event EventHandler Completed;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="CashCheckoutActivity"/> class.
        /// </summary>
        /// <param name="session">The session<see cref="iSessionService"/></param>
        /// <param name="devSvc">The devSvc<see cref="iDeviceService"/></param>
        /// <param name="creditHandler">The creditHandler<see cref="iCreditHandlerService"/></param>
        /// <param name="cartSvc">The cartSvc<see cref="iShoppingCartService"/></param>
        public CashCheckoutActivity(iSessionService session, iDeviceService devSvc, iCreditHandlerService creditHandler,
            iShoppingCartService cartSvc, iUCBMonitorService ucb, iConfigurationService configurationService)
        {
            sessionService = session;
            deviceService = devSvc;
            shoppingCartService = cartSvc;
            this.UCBMonitorService = ucb;
            this.configurationService = configurationService;
            // The activity starts completed and only becomes incomplete when focused.
            IsCompleted = true;
        }

        #endregion

        #region Methods

        /// <summary>
        /// The Focus
        /// </summary>
        public void Focus()
        {
            logger.Info("CashCheckoutActivity Focus - Attaching BV");

            IsFocused = true;
            IsCompleted = false;
            // The first focus of a visit begins its cash purchase; a focus during Checkout keeps it.
            if (Transaction == null)
                BeginTransaction(new TransactionDto());
        }

        /// <summary>
        /// The Unfocus
        /// </summary>
        public void Unfocus()
        {
            logger.Info("CashCheckoutActivity Unfocus - Detaching BV");

            IsFocused = false;

            // Make sure we're disabled
            DisableAcceptance();
        }

        /// <summary>
        /// The BeginTransaction
        /// </summary>
        /// <param name="transaction">The transaction<see cref="TransactionDto"/></param>
        public void BeginTransaction(TransactionDto transaction)
        {
            Transaction = transaction;
            // The id is the current Unix time in whole seconds. Two transactions begun within the
            // same second get the same id.
            Transaction.TransactionId = new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds().ToString();

            Transaction.TransactionData = "CASH PURCHASE";

            // A fresh list is created per transaction, so bills from a previous sale are never
            // saved under this id.
            bills = new List<Bill>();
            Transaction.TransactionMethod = TransactionMethod.CASH;
        }

        /// <summary>
        /// The EnableAcceptance
        /// </summary>
        public void EnableAcceptance()
        {
            // The validator is looked up again on every enable. Calling this twice without
            // DisableAcceptance subscribes the handler twice, and each bill is then counted twice.
            billValidator = deviceService.GetDevice<iBillValidator>();
            billValidator.BillInserted += BillValidator_BillInserted;
            billValidator.EnableAcceptance();
        }

        /// <summary>
        /// The DisableAcceptance
        /// </summary>
        public void DisableAcceptance()
        {
            // The validator is only set once acceptance has been enabled, so Unfocus before that
            // skips the device.
            if (billValidator != null)
            {
                billValidator.DisableAcceptance();
                billValidator.BillInserted -= BillValidator_BillInserted;
            }
        }

        /// <summary>
        /// The BillValidator_BillInserted
        /// </summary>
        /// <param name="sender">The sender<see cref="object"/></param>
        /// <param name="e">The e<see cref="BillValidatorEventArgs"/></param>
        private void BillValidator_BillInserted(object sender, BillValidatorEventArgs e)
        {
            sessionService.ActivityDetected(this, "CashCheckoutActivity OnActivity - Bill Inserted");
            // Each accepted bill is added to the shared credit first, and then recorded against
            // the current transaction id. This requires BeginTransaction to have run, otherwise
            // bills and Transaction are null.
            this.UCBMonitorService.AddCredit(e.Denomination);
            bills.Add(
                new Bill()
                {
                    Denomination = e.Denomination,
                    AcceptedDate = DateTime.Now,
                    TransactionId = Transaction.TransactionId
                }
            );
            this.BillInserted?.Invoke(this, Transaction);
        }

        public decimal GetAvailableCredit() 
        {
            return this.UCBMonitorService.Credit;
        }

        /// <summary>
        /// The SaveBillsToDB
        /// </summary>
        private void SaveBillsToDB()
        {
            // With no bills, no database context is opened.
            if (bills.Any())
            {
                using (EfDbContext ctx = new EfDbContext())
                {
                    foreach (var bill in bills)
                    {
                        // A bill counts as a duplicate when a stored bill has the same accepted
                        // time and denomination. Such a bill is logged and skipped rather than
                        // inserted again. Duplicates only within this unsaved list are not caught
                        // by this query.
                        if(ctx.Bills.Where(x => x.AcceptedDate == bill.AcceptedDate && x.Denomination == bill.Denomination).FirstOrDefault() == null)
                        {
                            ctx.Bills.Add(bill);
                        }
                        else
                        {
                            logger.Warn($"Duplicate bill - bill {bill.Denomination} {bill.AcceptedDate}");
                        }
                        
                    }

                    // A single SaveChanges writes all new bills together. If it fails, none of
                    // this batch is stored.
                    ctx.SaveChanges();
                }
            }
        }

        #endregion

        /// <summary>
        /// The Complete
        /// </summary>
        public void Complete()
        {
            IsCompleted = true;
            // Clearing Transaction means Checkout or SetTransactionTimedOut after Complete would
            // fail until BeginTransaction runs again.
            Transaction = null;
        }

        /// <summary>
        /// The Checkout
        /// </summary>
        public void Checkout()
        {
            Unfocus();

            decimal credit = this.UCBMonitorService.Credit;
            // Credit and total are both read after Unfocus, so no bill can arrive after the read,
            // and the credit read here is what gets settled. For example, credit of 20.00 against
            // a total of 13.50 gives 6.50 further down.
            decimal shoppingCartTotal = shoppingCartService.GetShoppingCart().GetShoppingCartTotal(configurationService).Total;

            // When the zero-change setting is on, all credit is cleared regardless of the total.
            // Otherwise any excess over the total is left as credit: inserting 20.00 against a
            // 13.50 basket leaves 6.50. Credit equal to or below the total is cleared to zero.
            if (configurationService.GetValue<bool>(SettingNames.CREDITHANDLER_CASHCHECKOUTZEROCHANGE))
            {
                this.UCBMonitorService.AdjustCredit(0.00M);
            }
            else if (credit > shoppingCartTotal)
            {
                credit -= shoppingCartTotal;
                this.UCBMonitorService.AdjustCredit(credit);
            }
            else
            {
                this.UCBMonitorService.AdjustCredit(0.00M);
            }

            Transaction.Sale = new Sale()
            {
                TransactionDate = DateTime.Now,
                TransactionId = Transaction.TransactionId,
                SaleItems = shoppingCartService.GetShoppingCart().ToSaleItems(),
                PaymentTypeId = PaymentType.CASH
            };

            Transaction.ApplyTieredPricing(configurationService);

            sessionService.ActivityDetected(this, "CashCheckout");
            Transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
            // The status is set to SUCCESS before saving, so both the sale rows and the
            // transaction record store it as a completed cash sale.
            Transaction.SaveSalesToDB();
            Transaction.SaveToDb();

            logger.Info("CashCheckoutActivity Transaction Success - marking complete");
            // Success and Completed listeners run before the bills are written, so a handler that
            // ends the session or calls Complete runs while the bills list still holds this sale's
            // bills.
            CheckoutSuccess?.Invoke(this, Transaction);
            sessionService.Complete(sessionService.GetActivity<iShoppingActivity>(false), null);
            Completed?.Invoke(this, EventArgs.Empty); 

            // Bills are saved after the sale and transaction, and the list is emptied afterwards.
            // If a second Checkout runs without a new BeginTransaction, it has no bills to save.
            SaveBillsToDB();
            bills.Clear();
        }

        /// <summary>
        /// The SetTransactionTimedOut
        /// </summary>
        public void SetTransactionTimedOut()
        {
            logger.Warn("CashCheckoutActivity SetTransactionTimedOut - Cash Insert Timed Out");
            // A timeout saves the transaction but records no sale, does not touch credit, and does
            // not save bills.
            Transaction.Status = CreditHandlerTransactionStatus.TIMEDOUT;
            Transaction.SaveToDb();

            CheckoutFailed?.Invoke(this, Transaction);
            Completed?.Invoke(this, EventArgs.Empty);
        }
    }
}
