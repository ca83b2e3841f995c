/*
 * Shows a waiting message while the application's services restart, and goes back to the admin
 * menu when they finish or when the dialog times out. Both triggers are hooked on load and
 * unhooked on unload, and both send the same ReturnToAdminMenu message.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Model;
using LanguageService;
using System;
using System.Windows;
using System.Windows.Input;

namespace Kiosk.Ui.ViewModel
{
	public class RestartingServicesViewModel : ViewModelBase
    {
        #region Properties
        /// <summary>
        /// Backed by restartingMessage. A value set before the view loads is kept instead of the
        /// localized default.
        /// </summary>
        public string RestartingMessage
        {
            get { return restartingMessage; }
            set
            {
                restartingMessage = value;
                RaisePropertyChanged("RestartingMessage");
            }
        }

        #region Commands
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }
        #endregion Commands
        #endregion Properties

        #region Variables
        LanguageService.iLanguageService languageService;
        string restartingMessage;
        #endregion Variables

        #region Constructor
        public RestartingServicesViewModel(LanguageService.iLanguageService lngSvc)
        {
            languageService = lngSvc;
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);
        }
        #endregion Constructor

        #region Events
        void ViewLoaded()
        {
            // The localized default is used only when no message was set, or an empty one was set.
            if (string.IsNullOrEmpty(RestartingMessage))
            {
                RestartingMessage = languageService.GetValueToUpper("RESTARTING_SERVICES");
            }
            // ServicesRestarted is hooked only while loaded, so a restart that finishes after the
            // dialog closes sends nothing.
            MessengerInstance.Register<NotificationMessage<DialogTimeoutMessage>>(this, DialogueTimedOut);
            ((App)Application.Current).ServicesRestarted += RestartingServicesViewModel_ServicesRestarted;
        }

        void ViewUnloaded()
        {
            MessengerInstance.Unregister<NotificationMessage<DialogTimeoutMessage>>(this, DialogueTimedOut);
            ((App)Application.Current).ServicesRestarted -= RestartingServicesViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Runs on whatever thread raises ServicesRestarted. Unlike the timeout handler, it sends
        /// without going through the Dispatcher.
        /// </summary>
        void RestartingServicesViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            MessengerInstance.Send<NotificationMessage<DialogWindowMessage>>(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage() { UserControlType = null }, "ReturnToAdminMenu"));
        }

        public void DialogueTimedOut(NotificationMessage<DialogTimeoutMessage> msg)
        {
            // Dispatcher.Invoke sends on the UI thread. A timeout leaves the dialog the same way a
            // finished restart does.
            Application.Current.Dispatcher.Invoke(() => { MessengerInstance.Send<NotificationMessage<DialogWindowMessage>>(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage() { UserControlType = null }, "ReturnToAdminMenu")); });
        }
        #endregion Events
    }
}
