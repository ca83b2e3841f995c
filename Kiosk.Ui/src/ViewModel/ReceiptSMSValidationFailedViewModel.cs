/*
 * Backs the screen shown when a receipt phone number fails validation, showing PhoneNumber and a
 * localized, upper-cased failure text. On load, a null or empty number is replaced by the
 * localized "NONE" text and a dialog timeout listener is registered. On unload the listener is
 * removed and ReturnType is reset to null. A timeout sends a dialog window message with the
 * "ReceiptSMSControl" notification, rather than the admin-menu one, carrying ReturnType.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Model;
using LanguageService;
using System;
using System.Windows.Input;

namespace Kiosk.Ui.ViewModel
{
    public class ReceiptSMSValidationFailedViewModel : ViewModelBase
    {
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }

        public Type ReturnType { get; set; }

        private string _phoneNumber;
        public string PhoneNumber
        {
            get { return _phoneNumber; }
            set
            {
                _phoneNumber = value;
                RaisePropertyChanged("PhoneNumber");
            }
        }

        private string _phoneFailedText;
        public string PhoneFailedText
        {
            get { return _phoneFailedText; }
            set
            {
                _phoneFailedText = value;
                RaisePropertyChanged("PhoneFailedText");
            }
        }

        private iLanguageService languageService;

        public ReceiptSMSValidationFailedViewModel(iLanguageService lngSvc)
        {
            languageService = lngSvc;
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);
        }

        private void ViewLoaded()
        {
            // The placeholder is written into PhoneNumber itself, so later loads see a non-empty
            // value and keep it until PhoneNumber is set again.
            if(String.IsNullOrEmpty(PhoneNumber))
            {
                PhoneNumber = languageService.GetValueToUpper("NONE");
            }

            PhoneFailedText = languageService.GetValueToUpper("PHONE_VALIDATION_FAILED");

            MessengerInstance.Register<NotificationMessage<DialogTimeoutMessage>>(this, DialogueTimedOut);
        }

        private void ViewUnloaded()
        {
            MessengerInstance.Unregister<NotificationMessage<DialogTimeoutMessage>>(this, DialogueTimedOut);

            ReturnType = null;
        }

        /// <summary>
        /// Private, yet the messenger still reaches it through the delegate registered on load.
        /// Each timeout received while the view is loaded sends one message on the UI thread, and
        /// the listener is not removed here.
        /// </summary>
        private void DialogueTimedOut(NotificationMessage<DialogTimeoutMessage> msg)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage()
                {
                    UserControlType = ReturnType,
                }, "ReceiptSMSControl"));
            });
        }
    }
}
