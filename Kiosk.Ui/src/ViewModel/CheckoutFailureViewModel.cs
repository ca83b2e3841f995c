/*
 * Backs the generic checkout-failure dialog, which offers to continue or to abandon the session.
 * Its texts are reloaded each time the view loads. OK only sends an OK message, while Cancel first
 * resets the session's activities and then sends a Cancel message; unloading does nothing.
 */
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
  public class CheckoutFailureViewModel :ViewModelBase {

    #region Private Variables
    string checkoutFailureMessage;
    private string _cancelText;
    private string _okText;
    private iLanguageService languageService;
    private iSessionService sessionService;
    #endregion

    #region Public Properties
    public ICommand OKCommand { get; private set; }
    public ICommand CancelCommand { get; private set; }
    public ICommand ViewLoadedCommand { get; private set; }
    public ICommand ViewUnloadedCommand { get; private set; }
    public string CheckoutFailureMessage {
      get { return checkoutFailureMessage; }
      set {
        checkoutFailureMessage = value;
        RaisePropertyChanged("CheckoutFailureMessage");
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
    #endregion

    #region Constructor
    public CheckoutFailureViewModel(iSessionService sessionService, iLanguageService lngSvc) {
      this.sessionService = sessionService;
      this.languageService = lngSvc;
      OKCommand = new RelayCommand(OK);
      CancelCommand = new RelayCommand(Cancel);
      ViewLoadedCommand = new RelayCommand(ViewLoaded);
      ViewUnloadedCommand = new RelayCommand(ViewUnloaded);

      ((App)Application.Current).ServicesRestarted += CheckoutFailureViewModel_ServicesRestarted;
    }

    /// <summary>
    /// Swaps in the services the application holds after a restart; the view's next load
    /// hooks their events.
    /// </summary>
    private void CheckoutFailureViewModel_ServicesRestarted(object sender, EventArgs e) {
      this.sessionService = ((App)Application.Current).SessionService;
    }
    #endregion

    #region Private Methods

    private void ViewLoaded() {
      // The localized failure text is a format string whose {0} and {1} placeholders both receive
      // line breaks.
      CheckoutFailureMessage = string.Format(languageService.GetValueToUpper("CHECKOUT_FAILURE"), Environment.NewLine, Environment.NewLine);
      CancelText = languageService.GetValueToUpper("CANCEL");
      OKText = languageService.GetValueToUpper("OK");
    }

    private void ViewUnloaded() {
    }

    /// <summary>
    /// The session's activities are left as they are, so the dialog host decides what continuing
    /// means.
    /// </summary>
    private void OK() {
      MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage(), "OK"));
    }

    private void Cancel() {
      // The reset comes before the Cancel message, so any handler of that message already sees the
      // activities reset.
      sessionService.ResetActivities();
      MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage(), "Cancel"));
    }
    #endregion
  }
}
