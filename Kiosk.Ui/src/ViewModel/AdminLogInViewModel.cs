/*
 * Drives a keypad login dialog: digit buttons append to a hidden password string, and the view
 * sees only a row of asterisks. Login compares the typed entry with one of two stored settings,
 * chosen by OperatorMenuLogin. On a match it sends a messenger notification that switches to the
 * operator or administrative menu; on a mismatch it raises an equipment alert instead. The view's
 * load and unload commands bracket its lifetime: load registers for dialog timeout notifications
 * and fetches localized button captions, and unload unregisters and wipes the entry and the flag.
 * A timeout notification becomes a LoginTimeout dialog message sent on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows;
using System.Timers;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using NLog;
using ConfigurationService;
using LanguageService;
using Kiosk.Database;
using Kiosk.Ui.Model;
using Kiosk.Ui.View;

namespace Kiosk.Ui.ViewModel
{
    public class AdminLogInViewModel : ViewModelBase
    {
        /// <summary>
        /// Text the view binds to; it holds one asterisk per typed character and never the digits
        /// themselves.
        /// </summary>
        private string maskedPassword;
        public string MaskedPassword
        {
            get
            {
                return maskedPassword;
            }
            set
            {
                maskedPassword = value;
                RaisePropertyChanged("MaskedPassword");
            }
        }

        private string _clearText;
        public string ClearText
        {
            get
            {
                return _clearText;
            }
            set
            {
                _clearText = value;
                RaisePropertyChanged("ClearText");
            }
        }

        private string _delShortText;
        public string DelShortText
        {
            get
            {
                return _delShortText;
            }
            set
            {
                _delShortText = value;
                RaisePropertyChanged("DelShortText");
            }
        }

        private string _loginText;
        public string LoginText
        {
            get
            {
                return _loginText;
            }
            set
            {
                _loginText = value;
                RaisePropertyChanged("LoginText");
            }
        }

        private string _cancelText;
        public string CancelText
        {
            get
            {
                return _cancelText;
            }
            set
            {
                _cancelText = value;
                RaisePropertyChanged("CancelText");
            }
        }

        /// <summary>
        /// Unmasked keypad entry; it is reset to empty on load, unload and Clear, and CheckPassword
        /// compares it with the configured passwords.
        /// </summary>
        private string password;

        /// <summary>
        /// Operator window or actual Admin window
        /// </summary>
        public bool OperatorMenuLogin { get; set; }

        private LanguageService.iLanguageService languageService;
        private ConfigurationService.iConfigurationService configurationService;
        /// <summary>
        /// Wires every command to a private handler; no localized text is loaded here, so the
        /// captions stay null until the view raises ViewLoadedCommand.
        /// </summary>
        public AdminLogInViewModel(LanguageService.iLanguageService languageService,
            ConfigurationService.iConfigurationService configurationService)
        {
            this.languageService = languageService;
            this.configurationService = configurationService;

            LoginCommand = new RelayCommand(Login);
            CancelCommand = new RelayCommand(Cancel);
            EnterNumberCommand = new RelayCommand<string>(EnterNumber);
            ClearCommand = new RelayCommand(Clear);
            DeleteCommand = new RelayCommand(Delete);
            ViewLoadedCommand = new RelayCommand(Loaded);
            ViewUnloadedCommand = new RelayCommand(Unloaded);
        }

        public ICommand LoginCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }        
        public ICommand EnterNumberCommand { get; private set; }
        public ICommand ClearCommand { get; private set; }
        public ICommand DeleteCommand { get; private set; }
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }        

        private void Loaded()
        {
            // Unloaded undoes this registration with the same handler, so timeouts are handled
            // only while the view is loaded.
            MessengerInstance.Register<NotificationMessage<DialogTimeoutMessage>>(this, DialogueTimedOut);
            ClearText = languageService.GetValueToUpper("CLEAR");
            DelShortText = languageService.GetValueToUpper("DELETE_SHORT");
            LoginText = languageService.GetValueToUpper("LOGIN");
            CancelText = languageService.GetValueToUpper("CANCEL");
            // Starts each showing with an empty entry; MaskedPassword is not touched here and is
            // cleared on unload instead.
            password = string.Empty;
        }

        private void Unloaded()
        {
            MessengerInstance.Unregister<NotificationMessage<DialogTimeoutMessage>>(this, DialogueTimedOut);
            password = string.Empty;
            MaskedPassword = string.Empty;
            // Operator mode lasts for one showing: whoever shows this view must set the flag again
            // each time, or the admin password is checked.
            OperatorMenuLogin = false;
        }

        private void Login()
        {
            CheckPassword();
        }

        private void Cancel()
        {
            // Sends an empty DialogWindowMessage tagged Cancel; no password check takes place.
            DialogWindowMessage dialogMessage = new DialogWindowMessage();
            NotificationMessage<DialogWindowMessage> message =
                new NotificationMessage<DialogWindowMessage>(dialogMessage, "Cancel");
            MessengerInstance.Send(message);
        }

        private void EnterNumber(string num)
        {
            // Digits are appended as given with no length limit, so the mask grows with every
            // press.
            password += num;
            DisplayPasswordChars();
        }

        private void Clear()
        {
            password = string.Empty;
            DisplayPasswordChars();
        }

        private void Delete()
        {
            // The last character is dropped only when more than one remains, and the entry is
            // emptied otherwise, so Remove is never called on an empty string: "482" becomes "48",
            // and both "4" and "" become "".
            if (password.Length > 1)
                password = password.Remove(password.Length - 1, 1);
            else
                password = string.Empty;
            DisplayPasswordChars();
        }

        private void DisplayPasswordChars()
        {
            // Rebuilds the mask from scratch, e.g. "4821" gives "****"; each += raises a property
            // change, so the view sees the mask grow step by step.
            MaskedPassword = string.Empty;
            foreach(char chr in password)
            {
                MaskedPassword += "*";
            }
        }

        //Admin Password check
        private void CheckPassword()
        {
            // The flag picks which setting the entry is checked against; the return keeps a failed
            // operator attempt from falling through to the admin check.
            if (OperatorMenuLogin)
            {
                 if (password == configurationService.GetValue(SettingNames.PASSWORD))
                {
                    NotificationMessage<OperatorMenuMessage> message =
                    new NotificationMessage<OperatorMenuMessage>(new OperatorMenuMessage(), "GotoOpMenu");
                    MessengerInstance.Send(message);
                }
                else
                {
                    // A mismatch leaves the entry as typed; the user must Clear or Delete before
                    // trying again.
                    Kiosk.Database.MessageExtension.CreateNew(MessageTypes.EQUIPMENTALERT, null, "OperatorMenuLoginFailure");
                }
                return;
            }

            if (password == configurationService.GetValue(SettingNames.ADMINPASSWORD))
            {
                // The out-of-service lock setting is saved as disabled before the navigation
                // message is sent, so the main menu opens with it already off.
                configurationService.SaveToDB(SettingNames.OUTOFSERVICELOCKENABLED, "false");
                // The message names AdminMainMenuControl as the control to show and carries the
                // GotoMainMenu token.
                var message = new NotificationMessage<AdministrativeMenuMessage>(new AdministrativeMenuMessage()
                { UserControlType = typeof(AdminMainMenuControl) }, "GotoMainMenu");
                MessengerInstance.Send(message);
            }
            else
            {
                Kiosk.Database.MessageExtension.CreateNew(MessageTypes.EQUIPMENTALERT, null, "AdminMenuLoginFailure");
            }
        }

        /// <summary>
        /// Dispatcher.Invoke runs the body synchronously on the UI thread and blocks the sender
        /// until it finishes.
        /// </summary>
        private void DialogueTimedOut(NotificationMessage<DialogTimeoutMessage> msg)
        {
            // required to enable changes to the UI
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                //Send clear to MainPage that dialog window needs to be closed
                DialogWindowMessage dialogMsg = new DialogWindowMessage();
                // A null control type with the LoginTimeout token means no new content replaces
                // the dialog.
                dialogMsg.UserControlType = null;
                NotificationMessage<DialogWindowMessage> message =
                    new NotificationMessage<DialogWindowMessage>(dialogMsg, "LoginTimeout");
                MessengerInstance.Send(message);
            }));
        }
    }
}
