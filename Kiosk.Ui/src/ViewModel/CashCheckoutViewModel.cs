/*
 * Runs the cash payment screen: first a warning panel the customer must accept, then a purchase
 * panel that tracks inserted bills against the cart total. Loading the view fetches the cash
 * checkout activity from the session service, subscribes to its BillInserted event and loads the
 * localized texts with the warning shown. OK switches panels, computes the first balance, and
 * enables or disables bill acceptance. Each BillInserted repeats the balance update and disables
 * acceptance once credit covers the total. PayNow starts the checkout, Cancel completes the
 * activity and asks for the checkout to close, and unloading resets the panels and unhooks the
 * event.
 */
using ConfigurationService;
using CreditHandler;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Activities;
using Kiosk.Ui.Model;
using LanguageService;
using NLog;
using SessionService;
using ShoppingCartService;
using System;
using System.Windows;
using System.Windows.Input;

namespace Kiosk.Ui.ViewModel {
  public class CashCheckoutViewModel :ViewModelBase {

    #region Private Variables
    private string _cashMessage;
    private string _cashWarningTitle;
    private string _cashWarningMessage;
    private string _cashWarningAgreement;
    private string _balanceMessage;
    private string _balanceMessage1;
    private string _amountAddedMessage;
    private string _cancelText;
    private string _okText;
    private string _payNowText;
    /// <summary>
    /// Set to 1 once the inserted credit covers the cart total, and to 2 otherwise and on unload.
    /// </summary>
    private int _buttonColumnSpan;
    /// <summary>
    /// Currency-formatted text of the cart total and the inserted credit, rebuilt on each balance
    /// update.
    /// </summary>
    private string cartTotal;
    private string ucbTotal;
    /// <summary>
    /// The warning and purchase panels are always set together to opposite values, so only one of
    /// them is visible at a time.
    /// </summary>
    private Visibility _cashWarningVisible;
    private Visibility _cashPurchaseVisible;
    private iSessionService sessionService;
    private iCashCheckoutActivity cashCheckoutActivity;
    private iShoppingCartService shoppingCartService;
    private iLanguageService languageService;
    private iConfigurationService configuration;
    #endregion

    #region Public Properties
    public ICommand CancelCommand { get; private set; }
    public ICommand OKCommand { get; private set; }
    public ICommand PurchaseCommand { get; private set; }
    public ICommand ViewLoadedCommand { get; private set; }
    public ICommand ViewUnloadedCommand { get; private set; }
    public string CashMessage {
      get { return _cashMessage; }
      set {
        _cashMessage = value;
        RaisePropertyChanged("CashMessage");
      }
    }
    public string CashWarningTitle {
      get { return _cashWarningTitle; }
      set {
        _cashWarningTitle = value;
        RaisePropertyChanged("CashWarningTitle");
      }
    }
    public string CashWarningMessage {
      get { return _cashWarningMessage; }
      set {
        _cashWarningMessage = value;
        RaisePropertyChanged("CashWarningMessage");
      }
    }
    public string CashWarningAgreement {
      get { return _cashWarningAgreement; }
      set {
        _cashWarningAgreement = value;
        RaisePropertyChanged("CashWarningAgreement");
      }
    }
    public string BalanceMessage {
      get { return _balanceMessage; }
      set {
        _balanceMessage = value;
        RaisePropertyChanged("BalanceMessage");
      }
    }
    public string BalanceMessage1 {
      get { return _balanceMessage1; }
      set {
        _balanceMessage1 = value;
        RaisePropertyChanged("BalanceMessage1");
      }
    }
    public string AmountAddedMessage {
      get { return _amountAddedMessage; }
      set {
        _amountAddedMessage = value;
        RaisePropertyChanged("AmountAddedMessage");
      }
    }
    public string CancelText {
      get { return _cancelText; }
      set {
        _cancelText = value;
        RaisePropertyChanged("CancelText");
      }
    }
    public string OKText {
      get { return _okText; }
      set {
        _okText = value;
        RaisePropertyChanged("OKText");
      }
    }
    public string PayNowText {
      get { return _payNowText; }
      set {
        _payNowText = value;
        RaisePropertyChanged("PayNowText");
      }
    }
    public int ButtonColumnSpan {
      get { return _buttonColumnSpan; }
      set {
        _buttonColumnSpan = value;
        RaisePropertyChanged("ButtonColumnSpan");
      }
    }
    public Visibility CashWarningVisible {
      get { return _cashWarningVisible; }
      set {
        _cashWarningVisible = value;
        RaisePropertyChanged("CashWarningVisible");
      }
    }
    public Visibility CashPurchaseVisible {
      get { return _cashPurchaseVisible; }
      set {
        _cashPurchaseVisible = value;
        RaisePropertyChanged("CashPurchaseVisible");
      }
    }
    public TransactionDto currentTransaction { get; set; }
    #endregion

    #region Constructor
    public CashCheckoutViewModel(iSessionService session, iShoppingCartService cart, iLanguageService lngSvc,
      iConfigurationService configuration) {
      sessionService = session;
      shoppingCartService = cart;
      languageService = lngSvc;
      this.configuration = configuration;
      CancelCommand = new RelayCommand(Cancel);
      OKCommand = new RelayCommand(OK);
      PurchaseCommand = new RelayCommand(PayNow);
      ViewLoadedCommand = new RelayCommand(ViewLoaded);
      ViewUnloadedCommand = new RelayCommand(ViewUnloaded);

      ((App)Application.Current).ServicesRestarted += CashCheckoutViewModel_ServicesRestarted;
    }

    /// <summary>
    /// Swaps in the services the application holds after a restart; the view's next load
    /// hooks their events.
    /// </summary>
    private void CashCheckoutViewModel_ServicesRestarted(object sender, EventArgs e) {
      sessionService = ((App)Application.Current).SessionService;
      shoppingCartService = ((App)Application.Current).ShoppingCartService;
    }
    #endregion

    #region Private Methods

    private void ViewLoaded() {
      // The activity is fetched again on every load, so after a service restart the handler is
      // hooked on whatever the current session service returns.
      cashCheckoutActivity=sessionService.GetActivity<iCashCheckoutActivity>(true);
      cashCheckoutActivity.BillInserted += CashCheckoutActivity_BillInserted;

      CashMessage = languageService.GetValueToUpper("CASH_MESSAGE");
      CashWarningMessage = languageService.GetValueToUpper("CASH_WARNING_MESSAGE");
      CashWarningTitle = languageService.GetValueToUpper("ATTENTION");
      CashWarningAgreement = languageService.GetValueToUpper("CASH_WARNING_AGREEMENT");
      // Unlike the other captions, the cancel caption comes from the application resources,
      // falling back to the literal CANCEL when that key is absent.
      var cancelResourceText = Application.Current.Resources["CANCEL"] != null ? Application.Current.Resources["CANCEL"].ToString() : "CANCEL";
      CancelText = cancelResourceText;
      OKText = languageService.GetValueToUpper("CONTINUE");
      PayNowText = languageService.GetValueToUpper("PAY_NOW");
      CashWarningVisible = Visibility.Visible;
      CashPurchaseVisible = Visibility.Collapsed;
    }

    /// <summary>
    /// Both amounts are recomputed from the services on every bill rather than adding up bill
    /// values. The strings are built on the raising thread and assigned inside Dispatcher.Invoke
    /// for the bound text.
    /// </summary>
    private void CashCheckoutActivity_BillInserted(object sender, TransactionDto e) {
      cartTotal = shoppingCartService.GetShoppingCart().GetShoppingCartTotal(configuration).Total.ToString("c");
      ucbTotal = cashCheckoutActivity.GetAvailableCredit().ToString("c");
      Application.Current.Dispatcher.Invoke(new Action(() => {
        BalanceMessage = languageService.GetValueToUpper("CART_TOTAL") + " " + cartTotal;
        BalanceMessage1 = languageService.GetValueToUpper("CASH_INSERTED") + " " + ucbTotal;
      }));
      // Example: a 10.00 total with 12.00 inserted passes this test, so acceptance stops and the
      // span drops to 1; equal amounts also pass.
      if (cashCheckoutActivity.GetAvailableCredit() >= shoppingCartService.GetShoppingCart().GetShoppingCartTotal
        (configuration).Total) {
        cashCheckoutActivity.DisableAcceptance();
        ButtonColumnSpan = 1;
      }
    }

    private void ViewUnloaded() {
      // Clearing the balance texts and returning to the warning panel makes the next load start
      // again from the warning step.
      BalanceMessage = BalanceMessage1 = string.Empty;
      CashMessage = string.Empty;
      // This pairs with the subscription in ViewLoaded, keeping one handler per load.
      cashCheckoutActivity.BillInserted -= CashCheckoutActivity_BillInserted;
      ButtonColumnSpan = 2;
      CashWarningVisible = Visibility.Visible;
      CashPurchaseVisible = Visibility.Collapsed;
    }

    private void Cancel() {
      // The activity is completed with null before the CancelCheckout message, which carries an
      // empty DialogWindowMessage.
      sessionService.Complete(cashCheckoutActivity, null);
      MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage(), "CancelCheckout"));
    }

    /// <summary>
    /// Runs when the customer accepts the warning; credit already inserted counts at once.
    /// </summary>
    private void OK() {
      CashWarningVisible = Visibility.Collapsed;
      CashPurchaseVisible = Visibility.Visible;
      cartTotal = shoppingCartService.GetShoppingCart().GetShoppingCartTotal(configuration).Total.ToString("c");
      ucbTotal = cashCheckoutActivity.GetAvailableCredit().ToString("c");
      BalanceMessage = languageService.GetValueToUpper("CART_TOTAL") + " " + cartTotal;
      BalanceMessage1 = languageService.GetValueToUpper("CASH_INSERTED") + " " + ucbTotal;
      // Example: a 10.00 total with 5.00 inserted fails this test, so acceptance is enabled and
      // the span stays 2 until BillInserted sees enough credit.
      if (cashCheckoutActivity.GetAvailableCredit() >= shoppingCartService.GetShoppingCart().GetShoppingCartTotal
        (configuration).Total) {
        cashCheckoutActivity.DisableAcceptance();
        ButtonColumnSpan = 1;
      }
      else {
        cashCheckoutActivity.EnableAcceptance();
        ButtonColumnSpan = 2;
      }
    }

    private void PayNow() {
      // Only the activity's Checkout is called; no state of this view model changes here.
      cashCheckoutActivity.Checkout();
    }
    #endregion
  }
}
