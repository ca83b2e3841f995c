/*
 * Drives the administrator main menu: it builds one command per menu button, fills upper-cased
 * captions from the language service whenever ViewLoadedCommand runs, and shows the entry
 * assembly's file version. Navigation and dialogs are requested by sending NotificationMessage
 * objects with a token string through MessengerInstance, so what happens next depends on the
 * receivers, while system tools are started directly with Process.Start. The device and
 * credit-handler services sit in fields that the application's ServicesRestarted event replaces,
 * and commands read those fields when they run, so they use whichever instances are current at
 * that moment. Clearing the database opens a processing dialog, clears synchronously, then sends a
 * close message.
 */
using Kiosk.Ui.Model;
using Kiosk.Ui.View;
using CreditHandler;
using Kiosk.Database;
using DeviceService;
using DeviceService.Devices;
using LanguageService;
using NLog;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Input;
using System.Windows;

namespace Kiosk.Ui.ViewModel
{
    /// <summary>
    /// Administrator main menu; each command either navigates through the messenger or starts an
    /// external Windows process.
    /// </summary>
    public class AdminMainMenuViewModel : ViewModelBase
    {
        /// <summary>
        /// Backing fields for the button captions; they stay null until Loaded fills them, so bound
        /// captions are blank before the first load.
        /// </summary>
        private string _versionNumber;
        private string _adminMenuText;
        private string _configurationText;
        private string _deviceTestsText;        
        private string _restartSystemText;        
        private string _setOutOfServiceText;        
        private string _fileExplorerText;
        private string _logoutText;
        private string _sqliteBrowserText;
        private string _eventViewerText;
        private string _controlPanelText;
        private string _taskManagerText;
        private string _exitMenuText;
        private string rebootTerminalText;


        /// <summary>
        /// All commands are created once in the constructor and are never replaced, so bindings
        /// made by the view stay valid for the life of this instance.
        /// </summary>
        public ICommand ConfigMenuCommand { get; private set; }
        public ICommand DeviceTestsMenuCommand { get; private set; }
        public ICommand RestartCommand { get; private set; }
        public ICommand SetOutOfServiceCommand { get; private set; }
        public ICommand DBBrowserCommand { get; private set; }
        public ICommand EventViewerCommand { get; private set; }
        public ICommand ControlPanelCommand { get; private set; }
        public ICommand TaskManagerCommand { get; private set; }
        public ICommand FileExplorerCommand { get; private set; }
        public ICommand CommandPromptCommand { get; private set; }
        public ICommand LogOutCommand { get; private set; }
        public ICommand ExitCommand { get; private set; }
        public ICommand RebootTerminal { get; private set; }
        public ICommand ClearDBContentCommand { get; private set; }
        public ICommand ViewLoadedCommand { get; private set; }

        /// <summary>
        /// Only ClearDBContent writes to this logger, to record a failed clear without letting the
        /// exception leave the command.
        /// </summary>
        private NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// deviceService and creditHandlerService can be swapped by
        /// AdminMainMenuViewModel_ServicesRestarted, but languageService is kept from construction.
        /// </summary>
        private DeviceService.iDeviceService deviceService;
        private LanguageService.iLanguageService languageService;
        private CreditHandler.iCreditHandlerService creditHandlerService;

        /// <summary>
        /// Set once in the constructor and not refreshed by Loaded, so it reflects the entry
        /// assembly at the time this view model was built.
        /// </summary>
        public string VersionNumber
        {
            get
            {
                return _versionNumber;
            }
            set
            {
                _versionNumber = value;
                RaisePropertyChanged("VersionNumber");
            }
        }

        /// <summary>
        /// Each caption setter raises PropertyChanged with a literal name, so renaming a property
        /// also requires changing its string, or the view stops updating.
        /// </summary>
        public string AdminMenuText
        {
            get
            {
                return _adminMenuText;
            }
            set
            {
                _adminMenuText = value;
                RaisePropertyChanged("AdminMenuText");
            }
        }

        public string ConfigurationText
        {
            get
            {
                return _configurationText;
            }
            set
            {
                _configurationText = value;
                RaisePropertyChanged("ConfigurationText");
            }
        }

        public string DeviceTestsText
        {
            get
            {
                return _deviceTestsText;
            }
            set
            {
                _deviceTestsText = value;
                RaisePropertyChanged("DeviceTestsText");
            }
        }        

        public string RestartSystemText
        {
            get
            {
                return _restartSystemText;
            }
            set
            {
                _restartSystemText = value;
                RaisePropertyChanged("RestartSystemText");
            }
        }

        public string SetOutOfServiceText
        {
            get
            {
                return _setOutOfServiceText;
            }
            set
            {
                _setOutOfServiceText = value;
                RaisePropertyChanged("SetOutOfServiceText");
            }
        }        

        public string FileExplorerText
        {
            get
            {
                return _fileExplorerText;
            }
            set
            {
                _fileExplorerText = value;
                RaisePropertyChanged("FileExplorerText");
            }
        }

        public string LogoutText
        {
            get
            {
                return _logoutText;
            }
            set
            {
                _logoutText = value;
                RaisePropertyChanged("LogoutText");
            }
        }

        public string SQLiteBrowserText
        {
            get
            {
                return _sqliteBrowserText;
            }
            set
            {
                _sqliteBrowserText = value;
                RaisePropertyChanged("SQLiteBrowserText");
            }
        }

        public string EventViewerText
        {
            get
            {
                return _eventViewerText;
            }
            set
            {
                _eventViewerText = value;
                RaisePropertyChanged("EventViewerText");
            }
        }

        public string ControlPanelText
        {
            get
            {
                return _controlPanelText;
            }
            set
            {
                _controlPanelText = value;
                RaisePropertyChanged("ControlPanelText");
            }
        }

        public string TaskManagerText
        {
            get
            {
                return _taskManagerText;
            }
            set
            {
                _taskManagerText = value;
                RaisePropertyChanged("TaskManagerText");
            }
        }

        public string ExitMenuText
        {
            get
            {
                return _exitMenuText;
            }
            set
            {
                _exitMenuText = value;
                RaisePropertyChanged("ExitMenuText");
            }
        }

        /// <summary>
        /// Follows the same pattern as the other captions; only its backing field lacks the
        /// underscore prefix.
        /// </summary>
        public string RebootTerminalText {
            get
            {
                return rebootTerminalText;
            }
            set
            {
                rebootTerminalText = value;
                RaisePropertyChanged("RebootTerminalText");
            }
        }



        /// <summary>
        /// Subscribing to the App's ServicesRestarted event lets the application object reach this
        /// view model through the handler, so it keeps receiving restarts for as long as the
        /// application raises them.
        /// </summary>
        public AdminMainMenuViewModel(DeviceService.iDeviceService deviceService, CreditHandler.iCreditHandlerService creditHandlerService,
                                      LanguageService.iLanguageService languageService)
        {
            this.deviceService = deviceService;
            this.languageService = languageService;
            this.creditHandlerService = creditHandlerService;
            ConfigMenuCommand = new RelayCommand(OpenConfigMenu);
            DeviceTestsMenuCommand = new RelayCommand(OpenDeviceTestsMenu);
            RestartCommand = new RelayCommand(Restart);
            SetOutOfServiceCommand = new RelayCommand(SetOutOfService);
            DBBrowserCommand = new RelayCommand(DBBrowser);
            EventViewerCommand = new RelayCommand(EventViewer);
            ControlPanelCommand = new RelayCommand(ControlPanel);
            TaskManagerCommand = new RelayCommand(TaskManager);
            FileExplorerCommand = new RelayCommand(FileExplorer);
            CommandPromptCommand = new RelayCommand(CommandPrompt);
            LogOutCommand = new RelayCommand(LogOut);
            ExitCommand = new RelayCommand(Exit);
            RebootTerminal = new RelayCommand(TerminalReboot);
            ClearDBContentCommand = new RelayCommand(ClearDBContent);
            ViewLoadedCommand = new RelayCommand(Loaded);

            //Get build number
            string appversion = Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>().Version;
            VersionNumber = "Build: " + appversion;

            ((App)Application.Current).ServicesRestarted += AdminMainMenuViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void AdminMainMenuViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            // Both services are read from the App together, so the device and credit-handler
            // references always come from the same restart.
            this.deviceService = ((App)Application.Current).DeviceService;
            this.creditHandlerService = ((App)Application.Current).CreditHandlerService;
        }

        private void Loaded()
        {
            // Entering the menu marks the door closed, but only for switches that also implement
            // iToggleSwitch; other door devices are left unchanged.
            var door = deviceService.GetDevice<iDoorSwitch>();
            // A null device also fails the pattern test, so a missing door switch is skipped
            // without an exception.
            if (door is iToggleSwitch toggle)
            {
                toggle.IsDoorOpen = false;
            }

            //Admin menu
            AdminMenuText = languageService.GetValueToUpper("ADMINISTRATIVE_MENU");
            // Captions are fetched again on every load, so a language change made while the menu
            // was hidden shows up the next time it is opened.
            ConfigurationText = languageService.GetValueToUpper("CONFIGURATION");            
            DeviceTestsText = languageService.GetValueToUpper("DEVICE_TESTS");
            RestartSystemText = languageService.GetValueToUpper("RESTART_SYSTEM");
            SetOutOfServiceText = languageService.GetValueToUpper("SET_OUT_OF_SERVICE");
            FileExplorerText = languageService.GetValueToUpper("FILE_EXPLORER");
            LogoutText = languageService.GetValueToUpper("LOGOUT");
            SQLiteBrowserText = languageService.GetValueToUpper("SQLITE_DB_BROWSER");
            EventViewerText = languageService.GetValueToUpper("EVENT_VIEWER");
            ControlPanelText = languageService.GetValueToUpper("CONTROL_PANEL");
            TaskManagerText = languageService.GetValueToUpper("TASK_MANAGER");
            ExitMenuText = languageService.GetValueToUpper("EXIT_MENU");
            RebootTerminalText = languageService.GetValueToUpper("REBOOT_TERMINAL");
        }

        /// <summary>
        /// Nothing is restarted here; this only asks for RestartConfirmationControl to be shown
        /// with the "ShowConfirmation" token, and the confirmation control acts on the answer.
        /// </summary>
        private void Restart()
        {
            // The restart confirmation closes on its own after 15000 ms, that is 15 seconds, so an
            // unattended prompt does not stay on screen.
            DialogTimeoutMessage dialogTimeout = new DialogTimeoutMessage();
            // The timeout message travels inside the dialog message, so the receiver that opens
            // the dialog is also the one that arms the timer.
            dialogTimeout.Name = "ConfirmationTimeout";
            dialogTimeout.Timeout = 15000;

            DialogWindowMessage dialogMessage = new DialogWindowMessage();
            dialogMessage.UserControlType = typeof(RestartConfirmationControl);
            dialogMessage.DialogTimeout = dialogTimeout;
            NotificationMessage<DialogWindowMessage> message = 
                new NotificationMessage<DialogWindowMessage>(dialogMessage, "ShowConfirmation");
            MessengerInstance.Send(message);
        }

        /// <summary>
        /// Out of service is requested through the messenger with the "LogOut" token; the actual
        /// state change is made by the receiver.
        /// </summary>
        private void SetOutOfService()
        {
            NotificationMessage<OutOfServiceMessage> message =
                new NotificationMessage<OutOfServiceMessage>(new OutOfServiceMessage(),"LogOut");
            MessengerInstance.Send(message);
        }       

        /// <summary>
        /// The command prompt is the one tool started with CreateNoWindow false, so its console
        /// window is visible and maximized.
        /// </summary>
        private void CommandPrompt()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                CreateNoWindow = false,
                WindowStyle = ProcessWindowStyle.Maximized,                
                FileName = "cmd"
            };
            // No exception handling surrounds Process.Start here or in the other launchers, so a
            // start failure propagates out of the command.
            Process.Start(startInfo);
        }

        /// <summary>
        /// The database path is relative, so it resolves against the process working directory, not
        /// the executable folder.
        /// </summary>
        private void DBBrowser()
        {
            // The argument is wrapped in quotes so the database path reaches the browser as a
            // single argument.
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Maximized,
                FileName = @"C:\Program Files\DB Browser for SQLite\DB Browser for SQLite.exe",
                Arguments = "\"Database\\VEKioskDB.sqlite\""
        };
            Process.Start(startInfo);
        }

        private void EventViewer()
        {
            // The event viewer, control panel and task manager are each started by executable name
            // alone, so the system has to find them by its own search rules.
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Maximized,
                FileName = "eventvwr"
            };
            Process.Start(startInfo);
        }

        private void ControlPanel()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Maximized,
                FileName = "control"
            };
            Process.Start(startInfo);
        }

        private void TaskManager()
        {
            // Unlike the other launchers, no window style is set here, so the task manager opens
            // in its default window state.
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                CreateNoWindow = true,
                FileName = "taskmgr.exe"
            };
            Process.Start(startInfo);
        }

        /// <summary>
        /// Opens the parent of the working directory.
        /// </summary>
        private void FileExplorer()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Maximized,
                FileName = "explorer.exe",
                Arguments = @"..\"
            };
            Process.Start(startInfo);
        }

        /// <summary>
        /// shutdown -l signs off the current Windows session, which ends the kiosk application as
        /// well.
        /// </summary>
        private void LogOut()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                CreateNoWindow = true,
                FileName = "shutdown.exe",
                Arguments = "-l"
            };
            Process.Start(startInfo);
        }

        /// <summary>
        /// A null UserControlType with the "ExitAdminMainMenu" token requests leaving the menu
        /// without opening another control; the receiver decides what to show instead.
        /// </summary>
        private void Exit()
        {
            NotificationMessage<AdministrativeMenuMessage> message = new NotificationMessage<AdministrativeMenuMessage>(new AdministrativeMenuMessage()
            { UserControlType = null },
            "ExitAdminMainMenu");
            MessengerInstance.Send(message);
        }

        private void TerminalReboot()
        {
            // Card terminals are rebooted by concrete type; a client that is neither CastlesPay
            // nor Swipe is ignored without error.
            if (creditHandlerService.Client is CastlesPay)
                ((CastlesPay)creditHandlerService.Client).RebootTerminal();            

            // This is a separate if rather than else-if; since a client has a single runtime type,
            // the checks cannot both succeed unless one type derives from the other.
            if (creditHandlerService.Client is Swipe)
                ((Swipe)creditHandlerService.Client).RebootTerminal();
                        

            // The card reader is checked separately from the payment client, so one press can
            // reboot both a payment terminal and an Ingenico reader.
            var pos = deviceService.GetDevice<iCardReader>();
            if (pos is IngenicoUC285)
                ((IngenicoUC285)pos).RebootTerminal();
        }

        /// <summary>
        /// The steps run in a fixed order: fill the dialog text, open the dialog, clear the
        /// database, then close the dialog. Sending the close before the clear would hide the
        /// dialog while work is still running.
        /// </summary>
        private void ClearDBContent()
        {
            // The shared dialog view model is filled before the dialog opens, so the dialog shows
            // the processing text when it appears.
            var vm = SimpleIoc.Default.GetInstance<DialogMessageViewModel>();
            // The view model comes from the SimpleIoc default container, so this text is shared
            // with every other user of that same instance.
            vm.DialogMessage = languageService.GetValueToUpper("PROCESSING");

            DialogWindowMessage message = new DialogWindowMessage();
            // The processing dialog has no Name on its timeout message, unlike the restart
            // confirmation.
            message.UserControlType = typeof(DialogMessageControl);
            // The dialog has a 20-second timeout, so a long clear may outlast it.
            message.DialogTimeout= new DialogTimeoutMessage() { Timeout = 20000 };

            NotificationMessage<DialogWindowMessage> openMessage =
                new NotificationMessage<DialogWindowMessage>(message, "Processing");
            MessengerInstance.Send(openMessage);

            // Clearing runs on the calling thread and blocks the UI until it finishes; if it
            // throws, the error is logged and CloseProcessing is still sent.
            try
            {
                // The using block disposes the context even when ClearContent throws, before the
                // catch logs the error.
                using (var context = new EfDbContext())
                {
                    context.ClearContent();
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed after logging, so the caller gets no failure signal,
                // and the user only sees the dialog close as it would after a successful clear.
                logger.Error(ex, "Clearing database content failed");
            }

            // An empty message with the "CloseProcessing" token closes the processing dialog once
            // the clear has returned.
            DialogWindowMessage message2 = new DialogWindowMessage();
            // The "CloseProcessing" message is sent on both the success and the failure path,
            // because the catch does not return.
            NotificationMessage<DialogWindowMessage> openMessage2 =
                new NotificationMessage<DialogWindowMessage>(message2, "CloseProcessing");
            MessengerInstance.Send(openMessage2);
        }

        /// <summary>
        /// Each navigation passes the target control type and its own token, so the receiver can
        /// tell the configuration menu apart from the device-tests menu.
        /// </summary>
        private void OpenConfigMenu()
        {
            NotificationMessage<AdministrativeMenuMessage> message = new NotificationMessage<AdministrativeMenuMessage>(new AdministrativeMenuMessage()
            { UserControlType = typeof(AdminConfigurationControl)},
            "OpenConfigMenu");
            MessengerInstance.Send(message);
        }

        /// <summary>
        /// This matches OpenConfigMenu except for the control type and the "OpenDeviceTestsMenu"
        /// token.
        /// </summary>
        private void OpenDeviceTestsMenu()
        {
            NotificationMessage<AdministrativeMenuMessage> message = new NotificationMessage<AdministrativeMenuMessage>(new AdministrativeMenuMessage()
            { UserControlType = typeof(AdminDeviceTestsControl) },
            "OpenDeviceTestsMenu");
            MessengerInstance.Send(message);
        }
    }
}
