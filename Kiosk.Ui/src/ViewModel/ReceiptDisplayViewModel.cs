/*
 * Builds the receipt of a transaction, both for the on-screen dialog and as plain text for message
 * receipts. SetTransaction has to run before the dialog shows: it keeps the transaction and fills
 * the title, the date and number line, the item list, the total rows and the balance line. The
 * static helpers that make those pieces are also used by GetReceiptBody, so message receipts carry
 * the same rows as the screen, and QueueReceipt wraps that body with a subject and the sale in a
 * new message. Loading the view sets the OK caption and listens for the dialog timeout; unloading
 * stops listening, and both the timeout and OK send "CloseReceipt".
 */
using ConfigurationService;
using CreditHandler;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Database;
using Kiosk.Ui.Model;
using LanguageService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace Kiosk.Ui.ViewModel
{
    /// <summary>
    /// On-screen receipt of a sale (items and totals) or of a stored-value reload (amount added),
    /// with the stored-value balance when there is one. The opener sets the transaction and the
    /// display time; OK or the dialog timeout closes it.
    /// </summary>
    public class ReceiptDisplayViewModel : ViewModelBase
    {
        #region Private Variables
        private TransactionDto transaction;
        private string _receiptText;
        private string _transactionText;
        private List<SaleItem> _saleItems;
        private List<CartTotal> _receiptTotals;
        private string _balanceText;
        private string _okText;
        private iLanguageService languageService;
        private iConfigurationService configuration;
        #endregion

        #region Public Properties
        public ICommand OKCommand { get; private set; }
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }

        public string ReceiptText
        {
            get { return _receiptText; }
            set { _receiptText = value; RaisePropertyChanged("ReceiptText"); }
        }

        public string TransactionText
        {
            get { return _transactionText; }
            set { _transactionText = value; RaisePropertyChanged("TransactionText"); }
        }

        public List<SaleItem> SaleItems
        {
            get { return _saleItems; }
            set { _saleItems = value; RaisePropertyChanged("SaleItems"); }
        }

        public List<CartTotal> ReceiptTotals
        {
            get { return _receiptTotals; }
            set { _receiptTotals = value; RaisePropertyChanged("ReceiptTotals"); }
        }

        public string BalanceText
        {
            get { return _balanceText; }
            set { _balanceText = value; RaisePropertyChanged("BalanceText"); }
        }

        public string OKText
        {
            get { return _okText; }
            set { _okText = value; RaisePropertyChanged("OKText"); }
        }
        #endregion

        #region Constructor
        public ReceiptDisplayViewModel(iLanguageService lngSvc, iConfigurationService configuration)
        {
            this.languageService = lngSvc;
            this.configuration = configuration;
            OKCommand = new RelayCommand(OK);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Called by the opener (cash checkout, credit reload, checkout success) before the dialog
        /// opens.
        /// </summary>
        public void SetTransaction(TransactionDto transaction)
        {
            this.transaction = transaction;
            // The translation is used as a format string, so a {0} in it takes the configured
            // name; when there is no translation the fallback is used, e.g. a name of "Main" gives
            // "(Main) RECEIPT".
            ReceiptText = string.Format(languageService.GetValueToUpper("RECEIPT") ?? "({0}) RECEIPT", configuration.GetValue(SettingNames.NAME));
            TransactionText = GetTransactionText(transaction);
            // A reload has no sale, so the bound list becomes empty instead of null.
            SaleItems = transaction?.Sale?.SaleItems ?? new List<SaleItem>();
            ReceiptTotals = GetReceiptTotals(transaction, languageService);
            BalanceText = GetBalanceText(transaction, languageService);
        }

        /// <summary>
        /// Date and transaction number of a receipt.
        /// </summary>
        public static string GetTransactionText(TransactionDto transaction)
        {
            // With no transaction the line is empty, and so is the first line of a text receipt.
            if (transaction == null)
                return string.Empty;

            // "g" is the culture's short date and short time; transaction 42 reads as that date
            // and time, three spaces, then "#42".
            return transaction.TransactionDate.ToString("g") + "   #" + transaction.TransactionId;
        }

        /// <summary>
        /// The name/amount rows of a receipt: subtotal, fee, discount, deposit, tax and total of a
        /// sale as the credit handler totals it, or the amount added by a reload.
        /// </summary>
        public static List<CartTotal> GetReceiptTotals(TransactionDto transaction, iLanguageService languageService)
        {
            List<CartTotal> totals = new List<CartTotal>();
            // No transaction gives no rows.
            if (transaction == null)
                return totals;

            // The branch depends only on whether the items list exists: a sale with an empty list
            // still gets all six rows, and a sale whose list is null is shown as a reload.
            if (transaction.Sale?.SaleItems != null)
            {
                // The amounts come from the credit handler's sale total; this method only labels
                // them and puts them in order.
                CreditHandler.Helpers.SaleTotal saleTotal = transaction.GetSaleTotal();
                totals.Add(new CartTotal { Name = languageService.GetValueToUpper("SUBTOTAL"), Amount = saleTotal.SubTotal });
                totals.Add(new CartTotal { Name = languageService.GetValueToUpper("FEE"), Amount = saleTotal.TotalFees });
                totals.Add(new CartTotal { Name = languageService.GetValueToUpper("DISCOUNT"), Amount = saleTotal.TotalDiscounts });
                totals.Add(new CartTotal { Name = languageService.GetValueToUpper("DEPOSIT"), Amount = saleTotal.TotalDeposits });
                totals.Add(new CartTotal { Name = languageService.GetValueToUpper("TAX"), Amount = saleTotal.TotalTaxes });
                totals.Add(new CartTotal { Name = languageService.GetValueToUpper("TOTAL"), Amount = saleTotal.Total });
            }
            else
            {
                // A reload shows a single row holding the amount added.
                totals.Add(new CartTotal { Name = languageService.GetValueToUpper("ADD_CREDIT"), Amount = transaction.ReloadAmount });
            }

            return totals;
        }

        /// <summary>
        /// The stored-value balance after the transaction, or empty when it was not paid by stored
        /// value.
        /// </summary>
        public static string GetBalanceText(TransactionDto transaction, iLanguageService languageService)
        {
            // Covers both a null transaction and one paid another way.
            if (transaction?.StoredValueInfo == null)
                return string.Empty;

            // With a balance of 12.5 and en-US formatting this gives the BALANCE caption followed
            // by " $12.50".
            return languageService.GetValueToUpper("BALANCE") + " " + transaction.StoredValueInfo.Balance.ToString("c");
        }

        /// <summary>
        /// Queues the receipt of a transaction as a message for the middleware to send (e-mail or
        /// text message) to the recipient.
        /// </summary>
        public static void QueueReceipt(MessageTypes messageType, string recipient, TransactionDto transaction, iLanguageService languageService, iConfigurationService configuration)
        {
            // The subject uses the plain GetValue rather than the upper-case form, with the same
            // fallback pattern as the screen title; for a reload the sale passed on is null.
            MessageExtension.CreateNew(messageType,
                                       recipient,
                                       string.Format(languageService.GetValue("RECEIPT") ?? "({0}) Receipt", configuration.GetValue(SettingNames.NAME)),
                                       GetReceiptBody(transaction, languageService),
                                       transaction?.Sale);
        }

        /// <summary>
        /// The receipt as plain text, for the e-mail and text message receipts.
        /// </summary>
        public static string GetReceiptBody(TransactionDto transaction, iLanguageService languageService)
        {
            StringBuilder builder = new StringBuilder();
            // The order of the body is the date and number line, one line per item, the total rows
            // and then the balance line.
            builder.AppendLine(GetTransactionText(transaction));

            if (transaction?.Sale?.SaleItems != null)
            {
                foreach (SaleItem item in transaction.Sale.SaleItems)
                {
                    // e.g. a quantity of 2 of "Cola" at 1.50 prints "2 x Cola $1.50" under en-US;
                    // Price is printed as stored and is not multiplied by the quantity.
                    builder.AppendLine($"{item.Quantity} x {item.ProductName} {item.Price.ToString("c")}");
                }
            }

            foreach (CartTotal total in GetReceiptTotals(transaction, languageService))
            {
                // Amount may be null, which leaves the name and a trailing space.
                builder.AppendLine($"{total.Name} {total.Amount?.ToString("c")}");
            }

            // Added even when empty, so a receipt without stored value ends with a blank line.
            builder.AppendLine(GetBalanceText(transaction, languageService));
            return builder.ToString();
        }
        #endregion

        #region Private Methods
        private void ViewLoaded()
        {
            OKText = languageService.GetValueToUpper("OK");
            // Registered only while the view is loaded, so a timeout closes this receipt only
            // while it is shown.
            MessengerInstance.Register<NotificationMessage<DialogTimeoutMessage>>(this, DialogTimedOut);
        }

        private void ViewUnloaded()
        {
            MessengerInstance.Unregister<NotificationMessage<DialogTimeoutMessage>>(this, DialogTimedOut);
        }

        private void DialogTimedOut(NotificationMessage<DialogTimeoutMessage> msg)
        {
            // The close message goes out on the UI thread, whichever thread delivered the timeout.
            Application.Current.Dispatcher.Invoke(OK);
        }

        private void OK()
        {
            // The receipt has its own close notification, separate from the "Close" and "Cancel"
            // messages the other dialogs send.
            MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage(), "CloseReceipt"));
        }
        #endregion
    }
}
