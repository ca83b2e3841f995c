/*
 * Runs the last step of stored-value card registration: it shows the entered details, sends them
 * to the card manager and then shows the result. Registration, CardNumber and CardMessage must be
 * set from outside before the view loads; SVCUserInfoViewModel.Next does this. ViewLoaded loads
 * the texts, subscribes to the card manager's RegistrationSubmitted event and resets the screen to
 * the confirm state. Submit switches to the processing state and calls RegisterNewCard. The result
 * comes back through OnRegistrationSubmitted, which fills in the completed state. Previous returns
 * the data to the user-info step, while OK and Cancel end the registration activity and close the
 * dialog.
 */
using DeviceService;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Activities;
using Kiosk.Ui.Model;
using Kiosk.Ui.View;
using LanguageService;
using SessionService;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using USATCardManager;

namespace Kiosk.Ui.ViewModel
{
    public class SVCConfirmationViewModel : ViewModelBase
    {
        private string _bannerMessage;
        public string BannerMessage
        {
            get { return _bannerMessage; }
            set
            {
                _bannerMessage = value;
                RaisePropertyChanged("BannerMessage");
            }
        }

        private string _finshedMessage;
        public string FinshedMessage
        {
            get { return _finshedMessage; }
            set
            {
                _finshedMessage = value;
                RaisePropertyChanged("FinshedMessage");
            }
        }

        private string _cardMessage;
        public string CardMessage
        {
            get { return _cardMessage; }
            set
            {
                _cardMessage = value;
                RaisePropertyChanged("CardMessage");
            }
        }

        private string _cardNumber;
        public string CardNumber
        {
            get { return _cardNumber; }
            set
            {
                _cardNumber = value;
                RaisePropertyChanged("CardNumber");
            }
        }

        /// <summary>
        /// ConfirmVisible, ProcessingVisible and CompletedVisible select the panel on screen.
        /// ViewLoaded, Submit and OnRegistrationSubmitted each leave exactly one of them Visible:
        /// confirm, processing and completed, in that order.
        /// </summary>
        private Visibility _confirmVisible;
        public Visibility ConfirmVisible
        {
            get { return _confirmVisible; }
            set
            {
                _confirmVisible = value;
                RaisePropertyChanged("ConfirmVisible");
            }
        }

        private Visibility _processingVisible;
        public Visibility ProcessingVisible
        {
            get { return _processingVisible; }
            set
            {
                _processingVisible = value;
                RaisePropertyChanged("ProcessingVisible");
            }
        }

        private Visibility _completedVisible;
        public Visibility CompletedVisible
        {
            get { return _completedVisible; }
            set
            {
                _completedVisible = value;
                RaisePropertyChanged("CompletedVisible");
            }
        }

        /// <summary>
        /// OKVisible is shown only after a SUCCESS or an unrecognised result. CancelPrevVisible is
        /// shown on the confirm screen and again after a TIMEOUT or ERROR, so the user can go back
        /// or leave. SubmitVisible stays hidden once Submit has run.
        /// </summary>
        private Visibility _okVisible;
        public Visibility OKVisible
        {
            get { return _okVisible; }
            set
            {
                _okVisible = value;
                RaisePropertyChanged("OKVisible");
            }
        }

        private Visibility _cancelPrevVisible;
        public Visibility CancelPrevVisible
        {
            get { return _cancelPrevVisible; }
            set
            {
                _cancelPrevVisible = value;
                RaisePropertyChanged("CancelPrevVisible");
            }
        }

        private Visibility _submitVisible;
        public Visibility SubmitVisible
        {
            get { return _submitVisible; }
            set
            {
                _submitVisible = value;
                RaisePropertyChanged("SubmitVisible");
            }
        }

        /// <summary>
        /// Submit reads this object's fields without a null check, so it must be assigned before
        /// the user can press Next.
        /// </summary>
        private SVCRegistration _registration;
        public SVCRegistration Registration
        {
            get { return _registration; }
            set
            {
                _registration = value;
                RaisePropertyChanged("Registration");
            }
        }


        #region Commands

        public ICommand OKCommand { get; private set; }
        public ICommand NextCommand { get; private set; }
        public ICommand PreviousCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }

        #endregion Commands

        #region Language Strings

        private string _cardNumberText;
        public string CardNumberText
        {
            get { return _cardNumberText; }
            set
            {
                _cardNumberText = value;
                RaisePropertyChanged("CardNumberText");
            }
        }

        private string _securityCodeText;
        public string SecurityCodeText
        {
            get { return _securityCodeText; }
            set
            {
                _securityCodeText = value;
                RaisePropertyChanged("SecurityCodeText");
            }
        }

        private string _nameText;
        public string NameText
        {
            get { return _nameText; }
            set
            {
                _nameText = value;
                RaisePropertyChanged("NameText");
            }
        }

        private string _passwordText;
        public string PasswordText
        {
            get { return _passwordText; }
            set
            {
                _passwordText = value;
                RaisePropertyChanged("PasswordText");
            }
        }

        private string _processingText;
        public string ProcessingText
        {
            get { return _processingText; }
            set
            {
                _processingText = value;
                RaisePropertyChanged("ProcessingText");
            }
        }

        private string _cancelText;
        public string CancelText
        {
            get { return _cancelText; }
            set
            {
                _cancelText = value;
                RaisePropertyChanged("CancelText");
            }
        }

        private string _goBackText;
        public string GoBackText
        {
            get { return _goBackText; }
            set
            {
                _goBackText = value;
                RaisePropertyChanged("GoBackText");
            }
        }

        private string _okText;
        public string OKText
        {
            get { return _okText; }
            set
            {
                _okText = value;
                RaisePropertyChanged("OKText");
            }
        }

        #endregion Language Strings

        /// <summary>
        /// Fetched in ViewLoaded and passed to sessionService.Complete by Cancel, so it is null if
        /// Cancel runs before the view has loaded.
        /// </summary>
        private iSVCRegistrationActivity svcRegistrationActivity;
        private iSessionService sessionService;
        private iUSATCardManagerService CardManagementService;
        private iLanguageService languageService;

        /// <summary>
        /// The ServicesRestarted handler is attached once, for the life of this instance, rather
        /// than per view load.
        /// </summary>
        public SVCConfirmationViewModel(iSessionService session, iUSATCardManagerService cardMgtSvc,
                                        iLanguageService lngSvc)
        {
            OKCommand = new RelayCommand(OK);
            NextCommand = new RelayCommand(Submit);
            PreviousCommand = new RelayCommand(Previous);
            CancelCommand = new RelayCommand(Cancel);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);

            sessionService = session;
            CardManagementService = cardMgtSvc;
            languageService = lngSvc;

            ((App)Application.Current).ServicesRestarted += SVCConfirmationViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void SVCConfirmationViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            this.sessionService = ((App)Application.Current).SessionService;
            // languageService is not replaced here; only the session and card manager references
            // change.
            this.CardManagementService = ((App)Application.Current).USATCardManager;
        }

        private void ViewLoaded()
        {
            // The texts are read again on every load, so a language change made between visits
            // shows up on the next visit.
            BannerMessage = languageService.GetValueToUpper("REGISTRATION_CONFIRM_INFO");
            CardNumberText = languageService.GetValueToUpper("CARD_LABEL");
            SecurityCodeText = languageService.GetValueToUpper("SECURITYCODE_LABEL");
            // The name and password labels get a trailing colon; the other labels are used as
            // returned.
            NameText = languageService.GetValueToUpper("NAME") + ":";
            PasswordText = languageService.GetValueToUpper("PASSWORD") + ":";
            ProcessingText = languageService.GetValueToUpper("PROCESSING");
            CancelText = languageService.GetValueToUpper("CANCEL");
            GoBackText = languageService.GetValueToUpper("GO_BACK");
            OKText = languageService.GetValueToUpper("OK");

            // This is paired with the removal in ViewUnloaded. Without that pairing, each later
            // load would add another handler and every result would be handled more than once.
            CardManagementService.RegistrationSubmitted += OnRegistrationSubmitted;
            svcRegistrationActivity = sessionService.GetActivity<iSVCRegistrationActivity>(true);

            // This resets the screen to the confirm state on each load, so the completed panel
            // from an earlier submission is not shown again.
            ConfirmVisible = Visibility.Visible;
            ProcessingVisible = Visibility.Collapsed;
            CompletedVisible = Visibility.Collapsed;
            OKVisible = Visibility.Collapsed;
            CancelPrevVisible = Visibility.Visible;
            SubmitVisible = Visibility.Visible;
        }

        private void ViewUnloaded()
        {
            CardManagementService.RegistrationSubmitted -= OnRegistrationSubmitted;
        }

        private async void Submit()
        {
            // All buttons are hidden while processing, so the user cannot submit twice or leave
            // the screen while the request is pending.
            ConfirmVisible = Visibility.Collapsed;
            ProcessingVisible = Visibility.Visible;
            CompletedVisible = Visibility.Collapsed;
            BannerMessage = string.Empty;
            CancelPrevVisible = Visibility.Collapsed;
            SubmitVisible = Visibility.Collapsed;
            OKVisible = Visibility.Collapsed;

            CardRegistrationCommunicationType communicationType = Registration.EmailIsAccountName ? CardRegistrationCommunicationType.Email : CardRegistrationCommunicationType.Mobile;
            string mobileNumber = Registration.EmailIsAccountName ? string.Empty : Registration.AccountName;
            string emailAddress = Registration.EmailIsAccountName ? Registration.AccountName : string.Empty;

            CardRegistration newReg = new CardRegistration()
            {
                CardSecurityCode = Registration.CardSecurityCode,
                CardNumber = CardNumber,
                CommunicationType = communicationType,
                EmailAddress = emailAddress,
                FirstName = Registration.FirstName,
                LastName = Registration.LastName,
                MobileNumber = mobileNumber,
                Password = Registration.Password
            };

            // The await gives the UI thread back for one second, so the processing panel is drawn
            // before RegisterNewCard runs. The call then resumes on the UI thread.
            await Task.Delay(1000);
            // The outcome is not returned here; it arrives later through the RegistrationSubmitted
            // event handled by OnRegistrationSubmitted.
            CardManagementService.RegisterNewCard(newReg);
        }

        /// <summary>
        /// OK behaves exactly like Cancel: it completes the activity and asks the dialog to close.
        /// </summary>
        private void OK()
        {
            Cancel();
        }

        /// <summary>
        /// This hands Registration to SVCUserInfoViewModel.PrevRegistration. That view model's
        /// ViewLoaded then restores the entries and clears only the password.
        /// </summary>
        private void Previous()
        {
            SVCUserInfoViewModel parent = SimpleIoc.Default.GetInstance<SVCUserInfoViewModel>();
            parent.PrevRegistration = Registration;
            MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>
            (new DialogWindowMessage()
            { UserControlType = typeof(SVCUserInfoControl) }, "GoBack"));
        }

        /// <summary>
        /// This ends the registration activity in the session and sends CloseSVCRegistration with
        /// no control type, so the dialog closes instead of switching screens.
        /// </summary>
        private void Cancel()
        {
            sessionService.Complete(svcRegistrationActivity);
            MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>
                (new DialogWindowMessage() { UserControlType = null }, "CloseSVCRegistration"));
        }


        private void OnRegistrationSubmitted(object sender, CardRegistrationResult e)
        {
            // Invoke runs the updates on the UI thread, whichever thread raised the event, and
            // blocks the caller until they finish.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // SUCCESS shows the message from the result as-is, and ERROR shows it upper-cased.
                // TIMEOUT and any other value use localized text. SUCCESS and unrecognised values
                // offer OK; TIMEOUT and ERROR bring back Cancel and Go Back instead.
                switch (e.RegistrationResult)
                {
                    case RegistrationResult.SUCCESS:
                        FinshedMessage = e.Message;
                        OKVisible = Visibility.Visible;
                        break;

                    case RegistrationResult.TIMEOUT:
                        FinshedMessage = languageService.GetValueToUpper("REGISTRATION_TIMEOUT");
                        CancelPrevVisible = Visibility.Visible;
                        break;

                    case RegistrationResult.ERROR:
                        FinshedMessage = e.Message.ToUpper();
                        CancelPrevVisible = Visibility.Visible;
                        break;

                    default:
                        FinshedMessage = languageService.GetValueToUpper("THANK_YOU");
                        OKVisible = Visibility.Visible;
                        break;
                }

                // Whatever the result, the screen ends in the completed state.
                ConfirmVisible = Visibility.Collapsed;
                ProcessingVisible = Visibility.Collapsed;
                CompletedVisible = Visibility.Visible;
            }));
        }
    }
}
