/*
 * Runs the kiosk screens that enroll a fingerprint for a stored-value account. A zip code is
 * entered first, and Next is shown only for exactly five characters. Next then passes the zip code
 * to the shared FingerprintRegistrationProcessingViewModel. On view load the scanner's
 * FingerprintScanned event is hooked, and each scan is collected until four samples exist, which
 * reveals the Register button. RegisterFingerprint hands a copy of the samples and the info
 * transaction to the processing dialog. ViewUnloaded unhooks the scanner and discards collected
 * samples, so a later visit restarts enrollment from zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceService;
using SessionService;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using DeviceService.Devices;
using System.Windows;
using Kiosk.Ui.Activities;
using System.Windows.Input;
using GalaSoft.MvvmLight.Ioc;
using Kiosk.Ui.Model;
using Kiosk.Ui.View;
using GalaSoft.MvvmLight.Messaging;
using CreditHandler;
using LanguageService;

namespace Kiosk.Ui.ViewModel
{
    public class FingerprintRegistrationViewModel : ViewModelBase
    {
		/// <summary>
		/// Backing field for ZipCode, holding at most five characters because the setter rejects
		/// anything longer.
		/// </summary>
		private string zipcode;
	  private string statusText;
	  private Visibility registerFingerprintButtonVisiblity;
		private Visibility nextButtonVisiblity;
		private Visibility backButtonVisiblity;
        private string _fpRegisterText;
        private string _cancelText;
        private string _backText;
        private string _enterZipText;
        private string _nextText;

        public ICommand RegisterFingerprintCommand { get; private set; }
		public ICommand NextCommand { get; private set; }
		public ICommand BackCommand { get; private set; }
		public ICommand CancelCommand { get; private set; }
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }

        public string ZipCode
		{
			get => zipcode;
            set
            {
                // Values of six or more characters are dropped silently, with no change
                // notification. This keeps the stored zip code at five characters at most.
                // string.Empty is accepted and re-hides Next.
                if ((value).Length < 6)
                {
                    zipcode = value;
                    this.RaisePropertyChanged("ZipCode");
                    ValidateZipcodeRegistration();
                }
            }
		}


		public string StatusText
        {
            get => statusText;
			set
			{
				statusText = value;
				this.RaisePropertyChanged("StatusText");
			}
		}


		/// <summary>
		/// Set from outside this class and passed to the registration activity in
		/// RegisterFingerprint. Cancel clears it to null.
		/// </summary>
		public TransactionDto InfoTransaction { get; set; }

		public Visibility RegisterFingerprintButtonVisiblity
        {
            get => registerFingerprintButtonVisiblity;
			set
			{
				registerFingerprintButtonVisiblity = value;
				this.RaisePropertyChanged("RegisterFingerprintButtonVisiblity");
			}
		}

		public Visibility NextButtonVisibility
		{
			get => nextButtonVisiblity;
			set
			{
				nextButtonVisiblity = value;
				this.RaisePropertyChanged("NextButtonVisibility");
			}
		}

		public Visibility BackButtonVisiblity
		{
			get => backButtonVisiblity;
			set
			{
				 backButtonVisiblity = value;
				 this.RaisePropertyChanged("BackButtonVisiblity");
			}
        }

        public string FPRegisterText
        {
            get => _fpRegisterText;
            set
            {
                this._fpRegisterText = value;
                this.RaisePropertyChanged("FPRegisterText");
            }
        }

        public string CancelText
        {
            get => _cancelText;
            set
            {
                this._cancelText = value;
                this.RaisePropertyChanged("CancelText");
            }
        }

        public string BackText
        {
            get => _backText;
            set
            {
                this._backText = value;
                this.RaisePropertyChanged("BackText");
            }
        }

        public string EnterZipText
        {
            get => _enterZipText;
            set
            {
                this._enterZipText = value;
                this.RaisePropertyChanged("EnterZipText");
            }
        }

        public string NextText
        {
            get => _nextText;
            set
            {
                this._nextText = value;
                this.RaisePropertyChanged("NextText");
            }
        }

        /// <summary>
        /// Scans gathered for the current enrollment. It is capped at four by the scan handler and
        /// emptied on view unload.
        /// </summary>
        private List<FingerprintData> enrollment;
        private iSessionService sessionService;
        private iDeviceService deviceService;
        private iCreditHandlerService creditHandlerService;
        private iFingerprintScanner fingerprintScanner;
        private iStoredValueFingerprintRegistrationActivity fingerprintActivity;
        private iLanguageService languageService;

        public FingerprintRegistrationViewModel(iSessionService sessionService, iDeviceService deviceService, iCreditHandlerService creditHandlerService, iLanguageService lngSvc)
        {
            this.sessionService = sessionService;
            this.deviceService = deviceService;
            this.creditHandlerService = creditHandlerService;
            this.languageService = lngSvc;

            this.CancelCommand = new RelayCommand(this.Cancel);

			this.RegisterFingerprintCommand = new RelayCommand(this.RegisterFingerprint);

            this.ViewLoadedCommand = new RelayCommand(this.ViewLoaded);

            this.ViewUnloadedCommand = new RelayCommand(this.ViewUnloaded);

			this.NextCommand = new RelayCommand(this.Next);

			this.BackCommand = new RelayCommand(this.Back);

            this.enrollment = new List<FingerprintData>();

            ((App)Application.Current).ServicesRestarted += FingerprintRegistrationViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void FingerprintRegistrationViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            this.sessionService = ((App)Application.Current).SessionService;
            this.deviceService = ((App)Application.Current).DeviceService;
            this.creditHandlerService = ((App)Application.Current).CreditHandlerService;
        }

        private void ViewUnloaded()
        {
            // Requires ViewLoaded to have set fingerprintScanner first.
            this.fingerprintScanner.FingerprintScanned -= this.FingerprintScanner_FingerprintScanned;
			StatusText = string.Empty;
			// Clearing here is harmless to a pending registration, because RegisterFingerprint
			// sent a separate copy of the list.
			enrollment.Clear();
    }

        private void ViewLoaded()
        {
            // Register stays hidden until four scans have been collected.
            RegisterFingerprintButtonVisiblity = Visibility.Hidden;
			ValidateZipcodeRegistration();

            // Back is offered only when the credit handler's Client is a USAT instance.
            BackButtonVisiblity = this.creditHandlerService.Client is USAT ? Visibility.Visible : Visibility.Hidden;

            this.fingerprintScanner = this.deviceService.GetDevice<iFingerprintScanner>();
            this.fingerprintScanner.FingerprintScanned += this.FingerprintScanner_FingerprintScanned;

			fingerprintActivity = this.sessionService.GetActivity<iStoredValueFingerprintRegistrationActivity>(true);

			StatusText = languageService.GetValueToUpper("FINGERPRINT_STATUS");

            FPRegisterText = languageService.GetValueToUpper("FINGERPRINT_REGISTER");
            CancelText = languageService.GetValueToUpper("CANCEL");
            BackText = languageService.GetValueToUpper("BACK");
            EnterZipText = languageService.GetValueToUpper("ENTER_FP_ZIPCODE");
            NextText = languageService.GetValueToUpper("NEXT");
        }

        private void ValidateZipcodeRegistration()
		{
			// Visible only for exactly five characters. For example, "1234" keeps Next hidden,
			// "12345" shows it, and null is treated as not valid.
			if (zipcode?.Length == 5)
			{
				NextButtonVisibility = Visibility.Visible;
			}
			else
			{
				NextButtonVisibility = Visibility.Hidden;
			}
		}

		private void FingerprintScanner_FingerprintScanned(object sender, FingerprintData fingerprintData)
        {
            // Every scan counts as user activity for the session timer, including scans after
            // enrollment is full.
            this.sessionService.ResetSessionTimer();

            // The first four scans are stored. Any later scan is not added but still reaches the
            // completion branch below.
            if (this.enrollment.Count < 4)
            {
                this.enrollment.Add(fingerprintData);
                StatusText = $"Lift and press that same finger to the scanner\nseveral times in order to complete enrollment\n({this.enrollment.Count} of 4)";
            }

            // Tracing the flow: the third scan shows "(3 of 4)". The fourth adds a sample, briefly
            // sets "(4 of 4)", then this branch replaces it and shows Register. A fifth scan
            // repeats only this branch.
            if (this.enrollment.Count == 4)
            {
                StatusText = "Fingerprint enrollement complete, please press Register Fingerprint to continue";
                RegisterFingerprintButtonVisiblity = Visibility.Visible;
            }
        }

        private void RegisterFingerprint()
        {
			var vm = SimpleIoc.Default.GetInstance<FingerprintRegistrationProcessingViewModel>();
			// A new list is built so the processing view model keeps its samples when this screen
			// later clears enrollment on unload.
			vm.Enrollment = this.enrollment.Select(x => x).ToList();
			vm.Register = true;

			this.fingerprintActivity.SetInfoTransaction(InfoTransaction);

			// The processing dialog is opened with a 10000 ms (10 s) timeout.
			var sessionMsg = new DialogWindowMessage { UserControlType = typeof(FingerprintRegistrationProcessingControl), DialogTimeout = new DialogTimeoutMessage { Timeout = 10000 } };
            this.MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(sessionMsg, "FingerprintRegistrationProcessing"));

			// Resetting the zip code through the property also runs validation, which hides Next
			// for the next registration.
			ZipCode = string.Empty;
        }

		private void Next()
		{
			// The zip code goes to the processing view model before the scan screen is shown, so
			// the later registration carries it.
			SimpleIoc.Default.GetInstance<FingerprintRegistrationProcessingViewModel>().ZipCode = zipcode;

			var sessionMsg = new DialogWindowMessage { UserControlType = typeof(FingerprintRegistrationControl) };
			this.MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(sessionMsg, "StoredValueManage"));
		}

		private void Back()
		{
			var sessionMsg = new DialogWindowMessage { UserControlType = typeof(FingerprintRegistrationZipcodeControl) };
			this.MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(sessionMsg, "StoredValueManage"));
		}

		private void Cancel()
        {
			ZipCode = string.Empty;
			InfoTransaction = null;

			// State is cleared, the manage-account dialog is requested, and only then is the
			// registration activity completed.
			var sessionMsg = new DialogWindowMessage { UserControlType = typeof(StoredValueManageAccountControl), DialogTimeout = new DialogTimeoutMessage { Timeout = 10000 } };
			this.MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(sessionMsg, "StoredValueManage"));

			this.sessionService.Complete(this.fingerprintActivity);
		}
	}
}
