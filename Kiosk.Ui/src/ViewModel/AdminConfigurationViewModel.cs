/*
 * Drives the administrator configuration screen through four commands. ViewLoaded must run before
 * Save or MainMenu, because it creates the three editing view models, all built over the one
 * KioskConfiguration object it loads. Save and MainMenu both push the credential edits into that
 * object first. Save then stores the settings and, only on success, reloads the running
 * configuration service before opening the result dialog. MainMenu compares instead, and either
 * returns to the administrative menu or opens the unsaved-changes dialog. Dialogs and navigation
 * are requested as messages on the MVVM Light messenger, and the dialog view models are fetched
 * from SimpleIoc.
 */
using ConfigurationService;
using CreditHandler;
using DeviceService;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Configuration;
using Kiosk.Ui.Model;
using Kiosk.Ui.View;
using LanguageService;
using MiddlewareService;
using SessionService;
using System.Windows.Input;

namespace Kiosk.Ui.ViewModel
{
    /// <summary>
    /// Administrator configuration screen. Each visit edits a copy of the settings read from the
    /// database, through KioskConfigurationViewModel and the Heartland and USAT credential view
    /// models; Save writes them to the database and the running configuration reloads them.
    /// Leaving with unsaved changes asks first.
    /// </summary>
    public class AdminConfigurationViewModel : ViewModelBase
    {
        #region Private Variables
        /// <summary>
        /// The settings object loaded on the latest visit. The kiosk, Heartland and USAT view
        /// models are all created over this one instance.
        /// </summary>
        private KioskConfiguration kioskConfiguration;
        private KioskConfigurationViewModel _kioskConfigurationViewModel;
        private HeartlandCredentialViewModel _heartlandCredential;
        private USATConfigurationViewModel _usatConfiguration;
        private string _configurationText;
        private string _saveText;
        private string _mainMenuText;
        private iSessionService sessionService;
        private iDeviceService deviceService;
        private iMiddlewareService middlewareService;
        private iLanguageService languageService;
        /// <summary>
        /// The running configuration service. It is reloaded from the database only after a save
        /// succeeds, so unsaved edits never reach it.
        /// </summary>
        private iConfigurationService configuration;
        #endregion

        #region Public Properties
        public ICommand SaveCommand { get; private set; }
        public ICommand MainMenuCommand { get; private set; }
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }

        public KioskConfigurationViewModel KioskConfiguration
        {
            get { return _kioskConfigurationViewModel; }
            set { _kioskConfigurationViewModel = value; RaisePropertyChanged("KioskConfiguration"); }
        }

        public HeartlandCredentialViewModel HeartlandCredential
        {
            get { return _heartlandCredential; }
            set { _heartlandCredential = value; RaisePropertyChanged("HeartlandCredential"); }
        }

        public USATConfigurationViewModel USATConfiguration
        {
            get { return _usatConfiguration; }
            set { _usatConfiguration = value; RaisePropertyChanged("USATConfiguration"); }
        }

        public string ConfigurationText
        {
            get { return _configurationText; }
            set { _configurationText = value; RaisePropertyChanged("ConfigurationText"); }
        }

        public string SaveText
        {
            get { return _saveText; }
            set { _saveText = value; RaisePropertyChanged("SaveText"); }
        }

        public string MainMenuText
        {
            get { return _mainMenuText; }
            set { _mainMenuText = value; RaisePropertyChanged("MainMenuText"); }
        }
        #endregion

        #region Constructor
        public AdminConfigurationViewModel(iSessionService sessionService, iDeviceService deviceService, iMiddlewareService middlewareService,
                                           iLanguageService lngSvc, iConfigurationService configuration)
        {
            this.sessionService = sessionService;
            this.deviceService = deviceService;
            this.middlewareService = middlewareService;
            this.languageService = lngSvc;
            this.configuration = configuration;
            // Commands are wired once here. Nothing is loaded until the view raises
            // ViewLoadedCommand, so the editing view models stay null until then.
            SaveCommand = new RelayCommand(Save);
            MainMenuCommand = new RelayCommand(MainMenu);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// The settings are read from the database again on every visit, so edits left unsaved on
        /// an earlier visit are gone.
        /// </summary>
        private void ViewLoaded()
        {
            ConfigurationText = languageService.GetValueToUpper("CONFIGURATION");
            SaveText = languageService.GetValueToUpper("SAVE");
            MainMenuText = languageService.GetValueToUpper("MAIN_MENU");

            // LoadFromDB is called on a new instance and its result is kept, so each visit starts
            // from what is stored, not from the previous visit's object.
            kioskConfiguration = new KioskConfiguration().LoadFromDB();
            KioskConfiguration = new KioskConfigurationViewModel(kioskConfiguration);
            // Each credential model is loaded from, and also handed, the same settings object, so
            // the Heartland and USAT values start from what the database holds.
            HeartlandCredential = new HeartlandCredentialViewModel(new HeartlandCredential().LoadConfigProperties(kioskConfiguration), kioskConfiguration);
            USATConfiguration = new USATConfigurationViewModel(new USATConfiguration().LoadConfigProperties(kioskConfiguration), kioskConfiguration);
        }

        private void ViewUnloaded()
        {
        }

        /// <summary>
        /// The credential edits are written into the kiosk settings first, so the comparison and
        /// the save both take them in.
        /// </summary>
        private void ApplyCredentials()
        {
            HeartlandCredential.Save();
            USATConfiguration.Save();
        }

        private void Save()
        {
            ApplyCredentials();
            // Save reports whether the write succeeded. The reload and the dialog text below both
            // follow this flag.
            bool saved = KioskConfiguration.Save();
            if (saved)
            {
                // The running configuration takes the saved values from the database.
                configuration.LoadFromDB();
            }

            // The info view model is a shared SimpleIoc instance, so its message is set before the
            // dialog is requested. The dialog opens on both outcomes, with
            // CONFIGURATION_SAVE_SUCCESS when saved is true and BAD_CONFIGURATION_SAVE otherwise.
            SimpleIoc.Default.GetInstance<AdminConfigInfoViewModel>().InfoMessage =
                languageService.GetValueToUpper(saved ? "CONFIGURATION_SAVE_SUCCESS" : "BAD_CONFIGURATION_SAVE");
            MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(
                new DialogWindowMessage { UserControlType = typeof(AdminConfigInfoControl) }, "ConfigurationSaved"));
        }

        private void MainMenu()
        {
            ApplyCredentials();
            // When Compare returns true, the screen goes straight back to the admin main menu. Any
            // other result opens the unsaved-changes dialog instead of navigating.
            if (KioskConfiguration.Compare())
            {
                MessengerInstance.Send(new NotificationMessage<AdministrativeMenuMessage>(
                    new AdministrativeMenuMessage { UserControlType = typeof(AdminMainMenuControl) }, "ExitConfigMenu"));
            }
            else
            {
                // The destination is stored on the shared dialog view model before the dialog is
                // requested, so the dialog holds AdminMainMenuControl as its next menu.
                SimpleIoc.Default.GetInstance<AdminChangesNotSavedViewModel>().NextMenu = typeof(AdminMainMenuControl);
                MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(
                    new DialogWindowMessage { UserControlType = typeof(AdminChangesNotSavedControl) }, "ChangesNotSaved"));
            }
        }
        #endregion
    }
}
