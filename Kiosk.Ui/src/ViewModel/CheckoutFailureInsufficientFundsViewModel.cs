/*
 * Drives the dialog shown when a checkout fails for lack of stored-value funds, offering a balance
 * inquiry on the customer's account or a return to the cart. Transaction is set by whoever opens
 * the dialog and is cleared on unload. ViewLoaded builds the message using the stored-value name
 * from the credit handler service. MyAccount passes a new balance-inquiry transaction to the
 * stored-value activity, and EditCart only sends an EditCart message for the dialog host to act
 * on.
 */
using CreditHandler;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Model;
using LanguageService;
using SessionService;
using System;
using System.Windows.Input;
using System.Windows;

namespace Kiosk.Ui.ViewModel {
  public class CheckoutFailureInsufficientFundsViewModel : ViewModelBase {

    #region Private Variables
    private string _insufficientFundsMessage;
    private string _myAccountText;
    private string _editCartText;
    private iSessionService sessionService;
    private iCreditHandlerService creditHandlerService;
    private iLanguageService languageService;
    #endregion

    #region Public Properties
    public ICommand MyAccountCommand { get; private set; }
    public ICommand EditCartCommand { get; private set; }
    public ICommand ViewLoadedCommand { get; private set; }
    public ICommand ViewUnloadedCommand { get; private set; }
    public string InsufficientFundsMessage {
      get { return _insufficientFundsMessage; }
      set {
        _insufficientFundsMessage = value;
        RaisePropertyChanged("InsufficientFundsMessage");
      }
    }
    public string MyAccountText {
      get { return _myAccountText; }
      set {
        _myAccountText = value;
        RaisePropertyChanged("MyAccountText");
      }
    }
    public string EditCartText {
      get { return _editCartText; }
      set {
        _editCartText = value;
        RaisePropertyChanged("EditCartText");
      }
    }
    /// <summary>
    /// Assigned from outside before MyAccount runs; ViewUnloaded sets it back to null.
    /// </summary>
    public TransactionDto Transaction { get; set; }
    #endregion

    #region Constructor
    public CheckoutFailureInsufficientFundsViewModel(iSessionService sessionService, iCreditHandlerService creditHandlerService,
      iLanguageService lngSvc) {
      this.sessionService = sessionService;
      this.creditHandlerService = creditHandlerService;
      this.languageService = lngSvc;
      // Both commands take an object parameter that they ignore, so the view can bind a
      // CommandParameter without changing their behaviour.
      MyAccountCommand = new RelayCommand<object>(MyAccount);
      EditCartCommand = new RelayCommand<object>(EditCart);
      ViewLoadedCommand = new RelayCommand(ViewLoaded);
      ViewUnloadedCommand = new RelayCommand(ViewUnloaded);

      ((App)Application.Current).ServicesRestarted += CheckoutFailureInsufficientFundsViewModel_ServicesRestarted;
    }

    /// <summary>
    /// Swaps in the services the application holds after a restart; the view's next load
    /// hooks their events.
    /// </summary>
    private void CheckoutFailureInsufficientFundsViewModel_ServicesRestarted(object sender, EventArgs e) {
      this.sessionService = ((App)Application.Current).SessionService;
      this.creditHandlerService = ((App)Application.Current).CreditHandlerService;
    }
    #endregion

    #region Private Methods

    private void ViewUnloaded() {
      Transaction = null;
    }

    private void ViewLoaded() {
      var storeValueName = creditHandlerService.GetStoredValueName();
      // The localized text is a format string: {0} and {2} receive line breaks and {1} the
      // stored-value name, which puts the name on its own line when the template uses all three.
      InsufficientFundsMessage = string.Format(languageService.GetValueToUpper("CHECKOUT_INSUFFICENT_FUNDS"), Environment.NewLine,
        storeValueName, Environment.NewLine);
      MyAccountText = languageService.GetValueToUpper("MY_ACCOUNT");
      EditCartText = languageService.GetValueToUpper("EDIT_CART");
    }

    /// <summary>
    /// Builds a fresh BALANCE_INQUIRY transaction that carries over the stored-value details of the
    /// failed one, then starts the stored-value lookup.
    /// </summary>
    private void MyAccount(object obj) {
      var storedValueActivity = sessionService.GetActivity<Activities.iStoredValueActivity>(true);
      var tTransactionDTO = new TransactionDto() { TransactionType = TransactionType.BALANCE_INQUIRY };
      // Transaction is read here, so this depends on the dialog still being loaded; after
      // ViewUnloaded it is null.
      tTransactionDTO.CopyStoredValue(Transaction);
      storedValueActivity.SetTransaction(tTransactionDTO);
      storedValueActivity.GetInfo(true);
    }

    private void EditCart(object obj) {
      MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage(), "EditCart"));
    }
    #endregion
  }
}
