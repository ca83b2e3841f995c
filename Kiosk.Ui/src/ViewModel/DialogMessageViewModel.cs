/*
 * Backs a dialog view. On load it subscribes to dialog-timeout notifications and fills its text
 * properties with uppercased localized strings. On unload it clears its return state and
 * unsubscribes. On a timeout it runs the optional ReturnAction, then broadcasts a dialog-window
 * message tagged "ReturnToAdminMenu" that carries ReturnType and DialogTimeout. Callers should set
 * those three properties before a timeout arrives, because unload resets them to null.
 */
using System;
using GalaSoft.MvvmLight;
using Kiosk.Ui.Model;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using LanguageService;

namespace Kiosk.Ui.ViewModel
{
    public class DialogMessageViewModel : ViewModelBase
    {
        private string dialogMessage;
        private string _invalidBarcodeText;
        private string _fingerprintScanInvalidText;
        private string _fingerprintRegisterSuccessText;
        private string _fingerprintUnlinkedText;
        private string _noCollectionsPostedText;
        private string _processingText;
        private string _temperatureLockoutErrorText;

        /// <summary>
        /// Set only by the constructor and read only by ViewLoaded to look up display strings.
        /// </summary>
        private iLanguageService languageService;
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }
        /// <summary>
        /// Sent onward as the outgoing message's UserControlType when a timeout is handled; it is
        /// null after unload.
        /// </summary>
        public Type ReturnType { get; set; }
        public DialogTimeoutMessage DialogTimeout { get; set; }

        public string DialogMessage
        {
            get { return this.dialogMessage; }
            set { dialogMessage = value; RaisePropertyChanged("DialogMessage"); }
        }

        public string InvalidBarcodeText
        {
            get { return _invalidBarcodeText; }
            set { _invalidBarcodeText = value; RaisePropertyChanged("InvalidBarcodeText"); }
        }
        public string FingerprintScanInvalidText
        {
            get { return _fingerprintScanInvalidText; }
            set { _fingerprintScanInvalidText = value; RaisePropertyChanged("FingerprintScanInvalidText"); }
        }
        public string FingerprintRegisterSuccessText
        {
            get { return _fingerprintRegisterSuccessText; }
            set { _fingerprintRegisterSuccessText = value; RaisePropertyChanged("FingerprintRegisterSuccessText"); }
        }
        public string FingerprintUnlinkedText
        {
            get { return _fingerprintUnlinkedText; }
            set { _fingerprintUnlinkedText = value; RaisePropertyChanged("FingerprintUnlinkedText"); }
        }
        public string NoCollectionsPostedText
        {
            get { return _noCollectionsPostedText; }
            set { _noCollectionsPostedText = value; RaisePropertyChanged("NoCollectionsPostedText"); }
        }
        public string ProcessingText
        {
            get { return _processingText; }
            set { _processingText = value; RaisePropertyChanged("ProcessingText"); }
        }
        public string TemperatureLockoutErrorText
        {
            get { return _temperatureLockoutErrorText; }
            set { _temperatureLockoutErrorText = value; RaisePropertyChanged("TemperatureLockoutErrorText"); }
        }

        /// <summary>
        /// Optional callback run on timeout before the return message is sent; a null value is
        /// skipped.
        /// </summary>
        public Action ReturnAction { get; set; }

        public DialogMessageViewModel(iLanguageService lngSvc)
        {
            this.languageService = lngSvc;
            // These commands only wrap the private handlers, so subscription and string loading
            // happen only when something executes them.
            ViewLoadedCommand = new RelayCommand(new Action(ViewLoaded));
            ViewUnloadedCommand = new RelayCommand(new Action(ViewUnloaded));
        }

        private void ViewUnloaded()
        {
            // Clearing these values stops a reused instance from carrying the previous dialog's
            // return target into a later timeout.
            ReturnType = null;
            ReturnAction = null;
            DialogTimeout = null;
            MessengerInstance.Unregister<NotificationMessage<DialogTimeoutMessage>>(this, DialogueTimedOut);
        }

        private void ViewLoaded()
        {
            // With false, only messages of exactly this generic type reach the handler, not
            // derived ones.
            MessengerInstance.Register<NotificationMessage<DialogTimeoutMessage>>(this, DialogueTimedOut, false);
            // Strings are looked up again on every load, so each showing uses the language
            // service's current values.
            InvalidBarcodeText = this.languageService.GetValueToUpper("INVALID_BARCODE_MESSAGE");
            FingerprintScanInvalidText = this.languageService.GetValueToUpper("FINGERPRINT_SCAN_INVALID");
            FingerprintRegisterSuccessText = this.languageService.GetValueToUpper("FINGERPRINT_REGISTER_SUCCESS");
            FingerprintUnlinkedText = this.languageService.GetValueToUpper("FINGERPRINT_UNLINKED_SUCCESS");
            NoCollectionsPostedText = this.languageService.GetValueToUpper("NO_COLLECTIONS_POSTED");
            ProcessingText = this.languageService.GetValueToUpper("PROCESSING");
            TemperatureLockoutErrorText = this.languageService.GetValueToUpper("TEMPERATURE_LOCKOUT_ERROR");
        }

        public void DialogueTimedOut(NotificationMessage<DialogTimeoutMessage> msg)
        {
            // Invoke runs the block synchronously on the application's UI thread, whatever thread
            // delivered the message.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Unsubscribing before anything else means a later timeout message is not handled
                // again until the view loads and registers once more.
                MessengerInstance.Unregister<NotificationMessage<DialogTimeoutMessage>>(this, DialogueTimedOut);
                if (ReturnAction != null)
                {
                    ReturnAction();
                }

                // ReturnType and DialogTimeout are read after ReturnAction has run, so any change
                // the action makes to them is what gets sent.
                MessengerInstance.Send(
                    new NotificationMessage<DialogWindowMessage>(
                        new DialogWindowMessage()
                        {
                            UserControlType = ReturnType,
                            DialogTimeout = DialogTimeout,
                        }, "ReturnToAdminMenu"));
            });
        }
    }
}
