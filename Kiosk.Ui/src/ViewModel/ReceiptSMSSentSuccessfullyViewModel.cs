/*
 * Shows an upper-cased, localized message that the SMS was sent, and returns to the home screen
 * when the dialog times out. The timeout handler is registered with the messenger only while the
 * view is loaded, and it sends a ReturnHome dialog message on the UI thread.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Model;
using LanguageService;
using System.Windows;
using System.Windows.Input;

namespace Kiosk.Ui.ViewModel
{
	public class ReceiptSMSSentSuccessfullyViewModel : ViewModelBase
    {
        #region Properties
        #region Swappable Text
        string _smsSentText;
        public string SMSSentText
        {
            get { return _smsSentText; }
            set
            {
                _smsSentText = value;
                RaisePropertyChanged("SMSSentText");
            }
        }
        #endregion Swappable Text

        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }
        #endregion Properties

        LanguageService.iLanguageService languageService;

        #region Constructor
        public ReceiptSMSSentSuccessfullyViewModel(LanguageService.iLanguageService lngSvc)
        {
            languageService = lngSvc;

            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);
        }
        #endregion Constructor

        #region Methods
        #region Events
        void ViewLoaded()
        {
            SMSSentText = languageService.GetValueToUpper("SMS_SENT_SUCCESSFULLY");
            // Registered on every load and removed on unload, so only a dialog that is on screen
            // reacts to timeouts.
            MessengerInstance.Register<NotificationMessage<DialogTimeoutMessage>>(this, DialogueTimedOut);
        }

        void ViewUnloaded()
        {
            MessengerInstance.Unregister<NotificationMessage<DialogTimeoutMessage>>(this, DialogueTimedOut);
        }
        #endregion Events

        public void DialogueTimedOut(NotificationMessage<DialogTimeoutMessage> msg)
        {
            // Dispatcher.Invoke sends the message on the UI thread, whichever thread delivered the
            // timeout. The message carries a null UserControlType.
            Application.Current.Dispatcher.Invoke(() => { MessengerInstance.Send<NotificationMessage<DialogWindowMessage>>(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage() { UserControlType = null }, "ReturnHome")); });
        }
        #endregion Methods
    }
}
