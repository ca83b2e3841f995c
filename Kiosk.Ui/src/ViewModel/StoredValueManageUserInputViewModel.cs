/*
 * Prompts the user to start stored value management and begins the terminal session on the current
 * stored value activity. On load it builds the prompt and cancel text from the language service,
 * fetches the activity from the session and calls NayaxTerminal_StartSession on it. Cancel
 * completes that activity through the session service and broadcasts CancelStoredValueManagement,
 * which has no control or timeout attached. ServicesRestarted swaps in the application's new
 * services, and these are used from the next load onward.
 */
using CreditHandler;
using DeviceService;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Activities;
using Kiosk.Ui.Helpers;
using Kiosk.Ui.Model;
using Kiosk.Ui.View;
using LanguageService;
using NLog;
using SessionService;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using WPFTabTipAutomation;

namespace Kiosk.Ui.ViewModel
{
    public class StoredValueManageUserInputViewModel : ViewModelBase
    {
        #region Fields

        private string scanFPMessage;
        private Visibility scanFpVisibility;
        private string _cancelText;

        // Interfaces
        private iSessionService sessionService;
        private iLanguageService languageService;
        /// <summary>
        /// Fetched again on each load; Cancel completes whichever instance the most recent load
        /// obtained.
        /// </summary>
        private iStoredValueActivity storedValueActivity;
        private iDeviceService deviceService;
        private iCreditHandlerService creditHandlerService;

        #endregion

        #region Commands
        public ICommand CancelCommand { get; private set; }
        public ICommand ScanFPCommand { get; private set; }
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }
        #endregion

        #region Properties
        public string ScanFPMessage
        {
            get { return scanFPMessage; }
            set
            {
                scanFPMessage = value;
                RaisePropertyChanged("ScanFPMessage");
            }
        }

        public Visibility ScanFpVisibility
        {
            get { return scanFpVisibility; }
            set
            {
                scanFpVisibility = value;
                RaisePropertyChanged("ScanFpVisibility");
            }
        }

        public string CancelText
        {
            get { return _cancelText; }
            set
            {
                _cancelText = value;
                RaisePropertyChanged("CancelText");
            }
        }

        #endregion

        #region Constructor
        /// <summary>
        /// Subscribes to ServicesRestarted so the session, device and credit handler services can
        /// be replaced; the language service stays the injected one.
        /// </summary>
        public StoredValueManageUserInputViewModel(iSessionService sessionService, iDeviceService deviceService,
            iCreditHandlerService creditHandlerService, iLanguageService lngSvc)
        {
            this.sessionService = sessionService;
            this.deviceService = deviceService;
            this.creditHandlerService = creditHandlerService;
            this.languageService = lngSvc;

            CancelCommand = new RelayCommand(Cancel);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);

            ((App)Application.Current).ServicesRestarted += StoredValueManageUserInputViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void StoredValueManageUserInputViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            this.sessionService = ((App)Application.Current).SessionService;
            this.deviceService = ((App)Application.Current).DeviceService;
            this.creditHandlerService = ((App)Application.Current).CreditHandlerService;
        }
        #endregion

        #region Methods
        private void ViewLoaded()
        {
            // In the format call, {0} receives the stored value name and {1} receives a line
            // break, so the template can split the prompt over two lines.
            ScanFPMessage = string.Format(languageService.GetValueToUpper("STORED_VALUE_MANAGE_USER"), creditHandlerService.GetStoredValueName(), Environment.NewLine);
            storedValueActivity = sessionService.GetActivity<iStoredValueActivity>(true);
            CancelText = languageService.GetValueToUpper("CANCEL");

            // Starts the terminal session as soon as the prompt is set up; this view model does
            // not subscribe to any result events itself.
            storedValueActivity.NayaxTerminal_StartSession();
        }

        private void ViewUnloaded()
        {
            // Only the prompt text is cleared here, and the next load rebuilds it. The activity is
            // not completed or detached.
            ScanFPMessage = String.Empty;
        }

        private void Cancel()
        {
            // Completes the activity with a null second argument before broadcasting, then sends
            // CancelStoredValueManagement with a null control type and a null timeout for the
            // listener to act on.
            sessionService.Complete(storedValueActivity, null);
            Messenger.Default.Send(
                            new NotificationMessage<DialogWindowMessage>(
                                new DialogWindowMessage()
                                {
                                    UserControlType = null,
                                    DialogTimeout = null
                                }, "CancelStoredValueManagement"));
        }        
        #endregion
    }
}
