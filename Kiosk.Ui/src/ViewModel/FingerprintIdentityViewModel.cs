namespace Kiosk.Ui.ViewModel
{
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.CommandWpf;
    using GalaSoft.MvvmLight.Ioc;
    using GalaSoft.MvvmLight.Messaging;
    using Kiosk.Configuration;
    using Kiosk.Ui.Model;
    using Kiosk.Ui.Properties;
    using Kiosk.Ui.View;
    using SessionService;
    using System;
    using System.Windows;
    using System.Windows.Input;

    /// <summary>
    /// The view model for the fingerprint identity entry dialogue
    /// </summary>
    public class FingerprintIdentityViewModel : ViewModelBase
    {
        private string identity;

        private bool startScanEnabled;

        private string enterFpPin;

        private readonly iSessionService sessionService;

        private int FpTimeout;

        /// <summary>
        /// Gets or sets the StartScanCommand
        /// </summary>
        public ICommand StartScanCommand { get; set; }

        /// <summary>
        /// Gets or sets the CancelCommand
        /// </summary>
        public ICommand CancelCommand { get; private set; }

        /// <summary>
        /// Gets or sets the ViewLoadedCommand
        /// </summary>
        public ICommand ViewLoadedCommand { get; private set; }

        /// <summary>
        /// Gets or sets the ViewUnloadedCommand
        /// </summary>
        public ICommand ViewUnloadedCommand { get; private set; }

        /// <summary>
        /// Gets or sets the identity
        /// </summary>
        public string Identity
        {
            get
            {
                return this.identity;
            }

            set
            {
                this.identity = value;
                this.RaisePropertyChanged(() => this.Identity);
                // Start Scan is enabled only for at least four characters; a null identity here
                // would throw, so callers set string.Empty rather than null.
                this.StartScanEnabled = this.identity.Length >= 4;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether StartScanEnabled is enabled
        /// </summary>
        public bool StartScanEnabled
        {
            get
            {
                return this.startScanEnabled;
            }

            set
            {
                this.startScanEnabled = value;
                this.RaisePropertyChanged(() => this.StartScanEnabled);
            }
        }

        /// <summary>
        /// Gets or sets enter fp pin
        /// </summary>
        public string EnterFpPin
        {
            get
            {
                return this.enterFpPin;
            }

            set
            {
                this.enterFpPin = value;
                this.RaisePropertyChanged(() => this.EnterFpPin);
            }
        }

        /// <summary>
        /// Gets or sets the DigitScope
        /// </summary>
        public InputScope DigitScope { get; set; }

        /// <summary>
        /// Gets or sets the FingerprintRoute
        /// </summary>
        public FingerprintRoute FingerprintRoute { get; set; }

        /// <summary>
        /// Initializes a new instance of the FingerprintIdentityViewModel class.
        /// </summary>
        /// <param name="sessionService">iSessionService</param>
        public FingerprintIdentityViewModel(iSessionService sessionService)
        {
            this.sessionService = sessionService;
            this.CancelCommand = new RelayCommand(this.Cancel);
            this.startScanEnabled = false;
            // The command's CanExecute reads StartScanEnabled, so the button follows the
            // four-character rule.
            this.StartScanCommand = new RelayCommand(
                this.StartScan,
                () => this.StartScanEnabled);
            this.ViewLoadedCommand = new RelayCommand(this.ViewLoaded);
            this.ViewUnloadedCommand = new RelayCommand(this.ViewUnloaded);
            // Digits input scope asks the touch keyboard for a numeric layout.
            this.DigitScope = new InputScope();
            this.DigitScope.Names.Add(
                new InputScopeName { NameValue = InputScopeNameValue.Digits });
        }

        private void ViewUnloaded()
        {
            // Reset to the 7000 ms default on unload; ViewLoaded rereads the configured value on
            // the next visit.
            this.FpTimeout = 7000;
        }

        private void ViewLoaded()
        {
            this.EnterFpPin = string.Format(Resources.ENTER_FP_PIN, Environment.NewLine, Environment.NewLine);
            // The running configuration is read on every load, so a changed timeout applies the
            // next time this screen opens.
            var config = ((App)Application.Current).ConfigurationService;
            this.FpTimeout = config.DP4500TimeoutMilleseconds;
            // Only timeouts from 2000 to 15000 ms inclusive are accepted; for example 1500 or
            // 20000 falls back to 7000.
            if (config.DP4500TimeoutMilleseconds < 2000 || config.DP4500TimeoutMilleseconds > 15000)
            {
                this.FpTimeout = 7000;
            }
        }

        private void StartScan()
        {
            // The identity is handed to the activity before the field is cleared, since clearing
            // also disables Start Scan.
            this.FingerprintRoute.FingerprintActivity.Identity = this.Identity;
            this.Identity = string.Empty;
            // The scan view model is a shared container instance, so the route is set on it before
            // the scan screen is shown.
            SimpleIoc.Default.GetInstance<FingerprintScanViewModel>().FingerprintRoute = this.FingerprintRoute;
            this.MessengerInstance.Send(
                new NotificationMessage<DialogWindowMessage>(
                    new DialogWindowMessage
                    {
                        UserControlType = typeof(FingerprintScanControl),
                        DialogTimeout = new DialogTimeoutMessage { Timeout = this.FpTimeout }
                    },
                    "FingerprintScan"));
        }

        private void Cancel()
        {
            // Clearing the identity on cancel keeps a typed number from showing to the next
            // customer.
            this.Identity = string.Empty;
            this.MessengerInstance.Send(
                new NotificationMessage<DialogWindowMessage>(
                    new DialogWindowMessage { UserControlType = this.FingerprintRoute.ReturnControl },
                    "Cancel"));
        }
    }
}
