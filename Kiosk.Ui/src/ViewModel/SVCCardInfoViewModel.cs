/*
 * Runs the card-number step of stored-value card registration. Each load fetches the registration
 * activity from the session and reads an autofill setting. That setting picks either one full card
 * number field or an auto field whose typed middle digits sit between CardPrefix and CardLast3.
 * The load then reuses PrevRegistration or starts a new SVCRegistration, and after a 250 ms pause
 * sets focus and opens the touch keyboard. LostFocus validates the field that lost focus and
 * rebuilds cardNumber from digits for either card field. Next hands cardNumber and the
 * registration to the shared SVCUserInfoViewModel, and Cancel completes the activity.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Activities;
using Kiosk.Ui.Model;
using Kiosk.Ui.View;
using LanguageService;
using NLog;
using SessionService;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Kiosk.Ui.ViewModel
{
    public class SVCCardInfoViewModel : ViewModelBase
    {
        private string _bannerMessage;
        private string _instructions;

        /// <summary>
        /// Neither part is set in this class; the auto field's digits are placed between them to
        /// form cardNumber.
        /// </summary>
        private string _cardPrefix;
        private string _cardLast3;

        private Visibility _cardFullVisible;
        private Visibility _cardAutoVisible;
        
        private bool _isFullNumberFocused;
        private bool _isAutoNumberFocused;

        private SVCRegistration _registration;
        /// <summary>
        /// ViewUnloaded clears this, so a saved registration is reused only if it is assigned after
        /// an unload and before the next load.
        /// </summary>
        private SVCRegistration _prevRegistration;

        private string _cancelText;
        private string _nextText;

        public ICommand NextCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
        public ICommand GotFocusCommand { get; private set; }
        public ICommand LostFocusCommand { get; private set; }

        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }

        public string BannerMessage
        {
            get { return _bannerMessage; }
            set { _bannerMessage = value; RaisePropertyChanged("BannerMessage"); }
        }

        public string Instructions
        {
            get { return _instructions; }
            set { _instructions = value; RaisePropertyChanged("Instructions"); }
        }

        public string CardPrefix
        {
            get { return _cardPrefix; }
            set { _cardPrefix = value; RaisePropertyChanged("CardPrefix"); }
        }

        public string CardLast3
        {
            get { return _cardLast3; }
            set { _cardLast3 = value; RaisePropertyChanged("CardLast3"); }
        }

        public Visibility CardFullVisible
        {
            get { return _cardFullVisible; }
            set { _cardFullVisible = value; RaisePropertyChanged("CardFullVisible"); }
        }

        public Visibility CardAutoVisible
        {
            get { return _cardAutoVisible; }
            set { _cardAutoVisible = value; RaisePropertyChanged("CardAutoVisible"); }
        }

        public bool IsFullNumberFocused
        {
            get { return _isFullNumberFocused; }
            set { _isFullNumberFocused = value; RaisePropertyChanged("IsFullNumberFocused"); }
        }

        public bool IsAutoNumberFocused
        {
            get { return _isAutoNumberFocused; }
            set { _isAutoNumberFocused = value; RaisePropertyChanged("IsAutoNumberFocused"); }
        }

        public SVCRegistration Registration
        {
            get { return _registration; }
            set { _registration = value; RaisePropertyChanged("Registration"); }
        }

        public SVCRegistration PrevRegistration
        {
            get { return _prevRegistration; }
            set { _prevRegistration = value; RaisePropertyChanged("PrevRegistration"); }
        }

        public string CancelText
        {
            get { return _cancelText; }
            set { _cancelText = value; RaisePropertyChanged("CancelText"); }
        }

        public string NextText
        {
            get { return _nextText; }
            set { _nextText = value; RaisePropertyChanged("NextText"); }
        }

        /// <summary>
        /// Holds the digits-only card number built in LostFocus; it stays empty until a card field
        /// passes validation, and Next does nothing while it is empty.
        /// </summary>
        private string cardNumber;

        private iSVCRegistrationActivity svcRegistrationActivity;

        private iSessionService sessionService;
        private iLanguageService languageService;
        private ConfigurationService.iConfigurationService configurationService;
        public SVCCardInfoViewModel(iSessionService session, iLanguageService lngSvc, ConfigurationService.iConfigurationService configurationService)
        {
            NextCommand = new RelayCommand(Next);
            CancelCommand = new RelayCommand(Cancel);
            GotFocusCommand = new RelayCommand<string>(GotFocus);
            LostFocusCommand = new RelayCommand<string>(LostFocus);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);
            sessionService = session;
            PrevRegistration = null;
            languageService = lngSvc;
            this.configurationService = configurationService;

            ((App)Application.Current).ServicesRestarted += SVCCardInfoViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void SVCCardInfoViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            this.sessionService = ((App)Application.Current).SessionService;
        }

        private async void ViewLoaded()
        {
            // Both flags start false; the one that matches the mode turns true only after the
            // delay below.
            IsAutoNumberFocused = false;
            IsFullNumberFocused = false;
            // Kept for Cancel, which completes this same activity.
            svcRegistrationActivity = sessionService.GetActivity<iSVCRegistrationActivity>(true);

            bool cardRegistrationAutoFill = configurationService.GetValue(ConfigurationService.SettingNames.CREDITHANDLER_USAT_CARDREGISTRATIONAUTOFILL, true);

            // True shows the auto field and collapses the full one, and false does the reverse;
            // the instructions follow the same choice.
            CardFullVisible = cardRegistrationAutoFill ? Visibility.Collapsed : Visibility.Visible;
            CardAutoVisible = cardRegistrationAutoFill ? Visibility.Visible : Visibility.Collapsed;
            BannerMessage = languageService.GetValueToUpper("FILL_IN_CARD_NUMBER_AND_SECURITY_CODE");
            Instructions = cardRegistrationAutoFill ? languageService.GetValueToUpper("CARD_REGISTRATION_INSTRUCTIONS_AUTO") : languageService.GetValueToUpper("CARD_REGISTRATION_INSTRUCTIONS");
            CancelText = languageService.GetValueToUpper("CANCEL");
            NextText = languageService.GetValueToUpper("NEXT");

            if(PrevRegistration != null)
            {
                Registration = PrevRegistration;
            }
            else
            {
                Registration = new SVCRegistration(languageService);
                // cardNumber is reset only with a fresh registration; a reused one keeps the
                // number built before.
                cardNumber = string.Empty;
            }            

            // ViewLoaded is async void, so the command returns here and the remaining steps run
            // later on the UI context; exceptions after this point do not reach the command's
            // caller.
            await Task.Delay(250);
            IsAutoNumberFocused = cardRegistrationAutoFill ? true : false;
            IsFullNumberFocused = !cardRegistrationAutoFill;
            WPFTabTip.TabTip.Open();
        }

        private void ViewUnloaded()
        {
            PrevRegistration = null;
            WPFTabTip.TabTip.Close();
        }

        private async void GotFocus(string value)
        {
            // The keyboard is closed, the field named by value is cleared through ClearField, and
            // the keyboard reopens after 250 ms.
            WPFTabTip.TabTip.Close();
            Registration.ClearField(value);
            await Task.Delay(250);
            WPFTabTip.TabTip.Open();
        }

        private void LostFocus(string value)
        {
            // value is the field name passed by the view; null or empty names are ignored.
            if (!string.IsNullOrEmpty(value))
            {
                if (value == "CardNumberFull")
                {
                    cardNumber= string.Empty;

                    // A result of 0 counts as passing; any other result leaves cardNumber empty,
                    // which blocks Next.
                    if (Registration.Validate(value) == 0)
                    {
                        cardNumber = new string(Registration.CardNumberFull.Where(char.IsDigit).ToArray());

                        // Example: if 20 digits are typed, the first 19 are kept; spaces or dashes
                        // were already dropped by the digit filter.
                        if (cardNumber.Length > 19)
                        {
                            cardNumber = cardNumber.Substring(0, 19);
                        }
                    }
                }
                else if (value == "CardNumberAuto")
                {
                    cardNumber = string.Empty;

                    if (Registration.Validate(value) == 0)
                    {
                        string cardNumberPart = new string(Registration.CardNumberAuto.Where(char.IsDigit).ToArray());

                        if (cardNumberPart.Length > 12)
                        {
                            // Worked example with CardPrefix "12" and CardLast3 "345": input
                            // "9876-5432" gives the part "98765432" and the number
                            // "1298765432345"; more than 12 middle digits are cut to the first 12.
                            cardNumberPart = cardNumberPart.Substring(0, 12);
                        }

                        cardNumber = CardPrefix + cardNumberPart + CardLast3;
                    }
                }
                else
                {
                    // Other fields are validated, but the result is ignored here and cardNumber is
                    // left as it was.
                    Registration.Validate(value);
                }
            }
        }

        private void Next()
        {
            // The security code is checked again through the "CSV" field, so Next cannot proceed
            // on a code whose field never lost focus.
            if (!string.IsNullOrEmpty(cardNumber) && Registration.Validate("CSV") == 0)
            {
                // SimpleIoc's GetInstance without a key returns its single cached instance, so
                // these values are what the user info view model holds when the "GetUserInfo"
                // message is handled.
                SVCUserInfoViewModel viewModel = GalaSoft.MvvmLight.Ioc.SimpleIoc.Default.GetInstance<SVCUserInfoViewModel>();
                viewModel.CardNumber = cardNumber;
                viewModel.Registration = Registration;

                MessengerInstance.Send(
                    new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage { UserControlType = typeof(SVCUserInfoControl) },
                        "GetUserInfo"));
            }
        }

        private void Cancel()
        {
            // The activity is completed with a null second argument before the registration dialog
            // is told to close.
            sessionService.Complete(svcRegistrationActivity, null);
            MessengerInstance.Send(
                new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage { UserControlType = null },
                    "CloseSVCRegistration"));
        }
    }
}
