/*
 * Shows a processing screen while a credit checkout runs and turns its outcome into the next
 * dialog. Loading hooks the checkout activity's CheckoutSuccess and CheckoutFailed events and
 * registers for dialog timeout notifications, and unloading undoes all three. On success, the
 * transaction goes to the shared CheckoutSuccessViewModel and the success or receipt control opens
 * with the configured timeout. On failure, CheckoutFailureControl opens. A dialog timeout either
 * completes the sale offline or marks the transaction timed out and shows the failure dialog. Each
 * message is sent on the UI thread through the dispatcher.
 */
using CreditHandler;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Activities;
using Kiosk.Ui.Model;
using LanguageService;
using SessionService;
using System;
using System.Windows.Input;
using ConfigurationService;
using Kiosk.Ui.View;

namespace Kiosk.Ui.ViewModel {
  public class CheckoutProcessingCreditViewModel : ViewModelBase {
    #region Private Variables
    private iCheckoutActivity checkoutActivity;
    private string processingText;
    private string processingDeviceText;
    private iCreditHandlerService creditHandlerService;
    private iSessionService sessionService;
    private iLanguageService languageService;
    private iConfigurationService configurationService;
    /// <summary>
    /// The success control to open, chosen again on each load from the receipt-optional setting.
    /// </summary>
    private Type returnType;
    /// <summary>
    /// Seconds the success dialog stays open, never below 5 once ViewLoaded has run.
    /// </summary>
    int displayReceiptTimeout;
    #endregion

    #region Public Properties
    public ICommand ViewLoadedCommand { get; private set; }
    public ICommand ViewUnloadedCommand { get; private set; }
    public string ProcessingText {
      get { return processingText; }
      set {
        processingText = value;
        RaisePropertyChanged("ProcessingText");
      }
    }
    public string ProcessingDeviceText {
      get { return processingDeviceText; }
      set {
        processingDeviceText = value;
        RaisePropertyChanged("ProcessingDeviceText");
      }
    }

    #endregion

    #region Constructor
    public CheckoutProcessingCreditViewModel(iSessionService sessionService, iCreditHandlerService creditHandlerService,
      iLanguageService languageService, iConfigurationService configurationService) {
      this.sessionService = sessionService;
      this.creditHandlerService = creditHandlerService;
      this.languageService = languageService;
      this.configurationService = configurationService;
      ViewLoadedCommand = new RelayCommand(ViewLoaded);
      ViewUnloadedCommand = new RelayCommand(ViewUnloaded);

      ((App)System.Windows.Application.Current).ServicesRestarted += CheckoutProcessingCreditViewModel_ServicesRestarted;
    }

    /// <summary>
    /// Swaps in the services the application holds after a restart; the view's next load
    /// hooks their events.
    /// </summary>
    private void CheckoutProcessingCreditViewModel_ServicesRestarted(object sender, EventArgs e) {
      this.sessionService = ((App)System.Windows.Application.Current).SessionService;
      this.creditHandlerService = ((App)System.Windows.Application.Current).CreditHandlerService;
    }
    #endregion

    #region Private Methods

    private void ViewLoaded() {
      checkoutActivity = sessionService.GetActivity<iCheckoutActivity>(true);
      checkoutActivity.CheckoutSuccess += CheckoutActivity_CheckoutSuccess;
      checkoutActivity.CheckoutFailed += CheckoutActivity_CheckoutFailed;

      // While this view is loaded, every DialogTimeoutMessage notification reaches DialogTimedOut;
      // the handler does not check the message's name.
      MessengerInstance.Register<NotificationMessage<DialogTimeoutMessage>>(this, DialogTimedOut);

      // true means the receipt is optional and gives CheckoutSuccessControl; false gives
      // CheckoutSuccessReceiptControl.
      returnType = configurationService.GetValue(SettingNames.DISPLAYRECEIPTOPTIONAL, true) 
        ? typeof(CheckoutSuccessControl) : typeof(CheckoutSuccessReceiptControl);
      displayReceiptTimeout = configurationService.GetValue(SettingNames.DISPLAYRECEIPTTIMEOUT, 5);
      // Clamps to a minimum of 5 seconds: a setting of 3 becomes 5, while 8 stays 8 and later
      // becomes an 8000 ms timeout.
      displayReceiptTimeout = displayReceiptTimeout >= 5 ? displayReceiptTimeout : 5;
      // The resource value is itself used as a language key, with CHECKOUT as the key when the
      // resource is missing.
      var checkingOutResourceText = System.Windows.Application.Current.Resources["PROCESSING_CREDIT_TRANSACTION"] != null 
        ? System.Windows.Application.Current.Resources["PROCESSING_CREDIT_TRANSACTION"].ToString() : "CHECKOUT";
      ProcessingText = languageService.GetValue(checkingOutResourceText);
      ProcessingDeviceText = languageService.GetValue("PROCESSING_DEVICE_TRANSACTION");
    }

    private void ViewUnloaded() {
      MessengerInstance.Unregister<NotificationMessage<DialogTimeoutMessage>>(this, DialogTimedOut);
      checkoutActivity.CheckoutFailed -= CheckoutActivity_CheckoutFailed;
      checkoutActivity.CheckoutSuccess -= CheckoutActivity_CheckoutSuccess;
    }

    private void CheckoutActivity_CheckoutFailed(object sender, TransactionDto e) {
      System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => {
        MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(
          new DialogWindowMessage()
          {
            UserControlType = typeof(CheckoutFailureControl)
          }, "CheckoutFailure"));
      }));
    }

    private void CheckoutActivity_CheckoutSuccess(object sender, TransactionDto e) {
      System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => {
        // The transaction is stored before the message is sent, so the success view finds it when
        // it opens.
        SimpleIoc.Default.GetInstance<CheckoutSuccessViewModel>().Transaction = e;
        MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(
          new DialogWindowMessage() { 
            UserControlType = returnType, 
            DialogTimeout = new DialogTimeoutMessage() { Timeout = displayReceiptTimeout * 1000} 
          }, "CheckoutSuccess"));
      }));
    }

    private void DialogTimedOut(NotificationMessage<DialogTimeoutMessage> msg) {
      System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => {
        // Offline path: the activity is marked offline and the success view gets its transaction.
        // The shopping activity is then completed before the checkout activity, and the same
        // success dialog as a normal success is shown.
        if (creditHandlerService.CanRunOffline(checkoutActivity.Transaction)) {
          checkoutActivity.SetOffline();
          SimpleIoc.Default.GetInstance<CheckoutSuccessViewModel>().Transaction = checkoutActivity.Transaction;
          sessionService.Complete(sessionService.GetActivity<iShoppingActivity>(false), null);
          sessionService.Complete(checkoutActivity, null);
          MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(
            new DialogWindowMessage() { 
              UserControlType = returnType,
              DialogTimeout = new DialogTimeoutMessage() { Timeout = displayReceiptTimeout * 1000 } 
            }, "CheckoutSuccess"));
        }
        else {
          // Otherwise the transaction is marked timed out and the same failure dialog as for
          // CheckoutFailed is shown.
          checkoutActivity.SetTransactionTimedOut();
          MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(
            new DialogWindowMessage() {
              UserControlType = typeof(CheckoutFailureControl)
            }, "CheckoutFailure"));
        }
      }));
    }
  }
  #endregion
}
