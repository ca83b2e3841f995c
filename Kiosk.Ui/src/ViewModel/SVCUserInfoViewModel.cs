/*
 * Collects the new account holder's first name, last name, account name and password for
 * stored-value card registration. Registration must already be set when the view loads. When the
 * user comes back from the confirmation step, PrevRegistration carries the earlier entries and
 * ViewLoaded restores them. Focus events from the view clear a field on entry and validate it on
 * exit, and the on-screen keyboard is opened on load and focus and closed on unload. Next
 * validates all four fields and, only if every check returns zero, hands the data to
 * SVCConfirmationViewModel and asks the dialog to show the confirmation control. Previous hands
 * the data to SVCCardInfoViewModel instead.
 */
using CreditHandler;
using DeviceService;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Activities;
using Kiosk.Ui.Model;
using Kiosk.Ui.View;
using LanguageService;
using MiddlewareService;
using NLog;
using SessionService;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using USATCardManager;
using WPFTabTip;

namespace Kiosk.Ui.ViewModel
{
    public class SVCUserInfoViewModel : ViewModelBase
    {

        #region Properties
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

        private System.Windows.Media.Brush _passwordDescColor;
        public System.Windows.Media.Brush PasswordDescColor
        {
            get { return _passwordDescColor; }
            set
            {
                _passwordDescColor = value;
                RaisePropertyChanged("PasswordDescColor");
            }
        }

        /// <summary>
        /// ViewLoaded sets this to false and then true, so a focus binding sees a false-to-true
        /// change on every load.
        /// </summary>
        private bool _isFirstNameFocused;
        public bool IsFirstNameFocused
        {
            get { return _isFirstNameFocused; }
            set
            {
                _isFirstNameFocused = value;
                RaisePropertyChanged("IsFirstNameFocused");
            }
        }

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

        /// <summary>
        /// Set by SVCConfirmationViewModel.Previous and read in ViewLoaded. The constructor and
        /// ViewUnloaded clear it, so the restore happens only on the load right after going back.
        /// </summary>
        private SVCRegistration _prevRegistration;
        public SVCRegistration PrevRegistration
        {
            get { return _prevRegistration; }
            set
            {
                _prevRegistration = value;
                RaisePropertyChanged("PrevRegistration");
            }
        }


        #endregion


        #region Commands
        public ICommand NextCommand { get; private set; }
        public ICommand PreviousCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
        public ICommand GotFocusCommand { get; private set; }
        public ICommand LostFocusCommand { get; private set; }
        public ICommand PasswordChangedCommand { get; private set; }
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }
        #endregion

        #region Language Strings
        private string _passwordMessageText;
        public string PasswordMessageText
        {
            get { return _passwordMessageText; }
            set
            {
                _passwordMessageText = value;
                RaisePropertyChanged("PasswordMessageText");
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

        private string _nextText;
        public string NextText
        {
            get { return _nextText; }
            set
            {
                _nextText = value;
                RaisePropertyChanged("NextText");
            }
        }
        #endregion

        private Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Fetched in ViewLoaded; Cancel passes it to sessionService.Complete.
        /// </summary>
        private iSVCRegistrationActivity svcRegistrationActivity;
        private iSessionService sessionService;
        private iLanguageService languageService;

        public SVCUserInfoViewModel(iSessionService session, iLanguageService lngSvc)
        {
            NextCommand = new RelayCommand(Next);
            PreviousCommand = new RelayCommand(Previous);
            CancelCommand = new RelayCommand(Cancel);
            GotFocusCommand = new RelayCommand<string>(GotFocus);
            LostFocusCommand = new RelayCommand<string>(LostFocus);
            PasswordChangedCommand = new RelayCommand<object>(PasswordChanged);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);

            sessionService = session;
            languageService = lngSvc;

            PrevRegistration = null;

            ((App)Application.Current).ServicesRestarted += SVCUserInfoViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void SVCUserInfoViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            this.sessionService = ((App)Application.Current).SessionService;
        }

        private async void ViewLoaded()
        {
            IsFirstNameFocused = false;
            svcRegistrationActivity = sessionService.GetActivity<iSVCRegistrationActivity>(true);

            BannerMessage = languageService.GetValueToUpper("ENTER_NEW_ACCOUNT_INFO");
            // CardMessage mirrors CardNumber and is an empty string when CardNumber is null or
            // empty.
            CardMessage = CardNumber ?? string.Empty;
            CardMessage = !string.IsNullOrEmpty(CardNumber) ? CardNumber : string.Empty;
            PasswordText = languageService.GetValueToUpper("PASSWORD") + ":";
            PasswordDescColor = Brushes.Gray;
            PasswordMessageText = languageService.GetValueToUpper("PASSWORD_REQUIREMENT");
            CancelText = languageService.GetValueToUpper("CANCEL");
            GoBackText = languageService.GetValueToUpper("GO_BACK");
            NextText = languageService.GetValueToUpper("NEXT");

            IsFirstNameFocused = true;

            // Restores the entries from the confirmation step; otherwise the Registration already
            // set on this view model is kept.
            if (PrevRegistration != null)
            {
                Registration = PrevRegistration;                
            }
            // The password is always cleared on load, so the user types it again even after going
            // back. Registration must not be null at this point.
            Registration.Password = string.Empty;

            // After the await the method resumes on the UI thread a quarter second later, so the
            // view finishes loading before the keyboard opens.
            await Task.Delay(250);

            TabTip.Open();
        }

        private void ViewUnloaded()
        {
            PrevRegistration = null;
            TabTip.Close();
        }


        /// <summary>
        /// value is the field name sent by the view. "Password" blanks the password label and turns
        /// its description grey. Any other name is passed to Registration.ClearField.
        /// </summary>
        private void GotFocus(string value)
        {
            switch (value)
            {
               case "Password":
                    PasswordText = string.Empty;
                    PasswordDescColor = System.Windows.Media.Brushes.Gray;
                    break;

                default:
                    Registration.ClearField(value);
                    break;
            }

            TabTip.Open();
        }

        private async void LostFocus(string value)
        {
            switch (value)
            {
                case "Password":
                    // A nonzero result from Validate marks failure, matching Next, where a zero
                    // total means every field passed. A password failure blanks the label and
                    // turns the description red.
                    if (Registration.Validate(value) > 0)
                    {
                        PasswordText = string.Empty;
                        PasswordDescColor = Brushes.Red;
                    }
                    break;

                default:
                    // For fields other than the password, the validation result is not used here,
                    // and a null or empty field name is skipped.
                    if (!string.IsNullOrEmpty(value))
                    {
                        Registration.Validate(value);
                    }
                    break;
            }

            await Task.Delay(250);
        }

        /// <summary>
        /// PasswordBox.Password cannot be data-bound, so the view passes the control itself and its
        /// text is copied into Registration.
        /// </summary>
        private void PasswordChanged(object control)
        {
            if (control is PasswordBox)
            {
                var temp = control as PasswordBox;
                Registration.Password = temp.Password;
            }
        }

        private void Next()
        {
            // The four results are added together rather than stopping at the first failure, so
            // every field is validated on each press. Any nonzero total keeps the user on this
            // screen.
            int valid = 0;
            valid += Registration.Validate("FirstName");
            valid += Registration.Validate("LastName");
            valid += Registration.Validate("AccountName");
            valid += Registration.Validate("Password");

            if (valid == 0)
            {
                // The confirmation view model receives Registration, CardMessage and CardNumber
                // before the ViewConfirmation message switches the dialog to it, because its
                // ViewLoaded and Submit read them.
                SVCConfirmationViewModel parent = SimpleIoc.Default.GetInstance<SVCConfirmationViewModel>();
                parent.Registration = Registration;
                parent.CardMessage = CardMessage;
                parent.CardNumber = CardNumber;
                MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>
                    (new DialogWindowMessage() { UserControlType = typeof(SVCConfirmationControl) }, "ViewConfirmation"));
            }
        }

        private void Previous()
        {
            // Hands the current entries to SVCCardInfoViewModel.PrevRegistration, then asks the
            // dialog to go back to SVCCardInfoControl.
            SVCCardInfoViewModel parent = SimpleIoc.Default.GetInstance<SVCCardInfoViewModel>();
            parent.PrevRegistration = Registration;
            MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>
               (new DialogWindowMessage() { UserControlType = typeof(SVCCardInfoControl) }, "GoBack"));
        }

        /// <summary>
        /// Ends the registration activity and sends CloseSVCRegistration with no control type,
        /// which closes the dialog.
        /// </summary>
        private void Cancel()
        {
            sessionService.Complete(svcRegistrationActivity);
            MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>
                (new DialogWindowMessage() { UserControlType = null }, "CloseSVCRegistration"));
        }



    }
}
