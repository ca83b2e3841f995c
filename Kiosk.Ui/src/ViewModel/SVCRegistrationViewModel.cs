/*
 * Drives a multi-step card registration dialog: an optional card-swipe step, card number and
 * password, account details, a review, submission and a completion message. Commands from the view
 * move CurrentStep forward or back. SetVisibilities turns that step into the bound visibilities,
 * banner text and focus flags, and on the submit step builds a CardRegistration for the card
 * manager. The card manager's RegistrationSubmitted event jumps to the completed step, which
 * starts a five-second timer whose handler calls Cancel to complete the session activity and send
 * the close message. ViewLoaded has to run before the other handlers, because it obtains the
 * activity, the configuration and the Registration object they rely on.
 */
namespace Kiosk.Ui.ViewModel
{
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Command;
    using GalaSoft.MvvmLight.Messaging;
    using Kiosk.Ui.Model;
    using NLog;
    using System.Windows;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using CreditHandler;
    using SessionService;
    using Kiosk.Ui.Activities;
    using USATCardManager;
    using System.Timers;
    using System.Threading.Tasks;
    using WPFTabTip;
    using Kiosk.Ui.Properties;

    public class SVCRegistrationViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// Full card number, either typed in full or joined from the swipe prefix, typed middle
        /// digits and swipe suffix in LostFocus. It is shown through CardMessage and sent as
        /// CardRegistration.CardNumber on the submit step.
        /// </summary>
        private string cardNumber;
        private Logger logger = LogManager.GetCurrentClassLogger();
        private iCreditHandlerService creditHandler;
        private iSVCRegistrationActivity svcRegistrationActivity;
        private DeviceService.iDeviceService deviceService;
        private iSessionService sessionService;

        /// <summary>
        /// Raises RegistrationSubmitted, which is handled only between ViewLoaded and ViewUnloaded.
        /// </summary>
        private iUSATCardManagerService CardManagementService;

        /// <summary>
        /// One-shot timer for the completed step. With no SynchronizingObject set, its Elapsed
        /// handler runs on a thread-pool thread, not the UI thread.
        /// </summary>
        private Timer CompletedTimer;
        

        #endregion

        #region Commands

        #region OK Command

        public ICommand OKCommand { get; private set; }

        #endregion

        #region Next Command

        public ICommand NextCommand { get; private set; }

        #endregion

        #region Previous Command

        public ICommand PreviousCommand { get; private set; }

        #endregion

        #region Cancel Command

        public ICommand CancelCommand { get; private set; }

        #endregion

        #region GotFocus Command

        /// <summary>
        /// Command to call when a LineBreakTextBox gets the keyboard focus
        /// </summary>
        public ICommand GotFocusCommand { get; private set; } 

        #endregion

        #region LostFocus Command

        /// <summary>
        /// Command to call when a LineBreakTextBox loses the keyboard focus
        /// </summary>
        public ICommand LostFocusCommand { get; private set; }

        #endregion

        #region PasswordChanged Command

        /// <summary>
        /// Command to call when a Password control changes
        /// </summary>
        public ICommand PasswordChangedCommand { get; private set; }

        #endregion

        #region ViewLoaded Command

        /// <summary>
        /// Command to call when the view is loaded
        /// </summary>
        public ICommand ViewLoadedCommand { get; private set; }

        #endregion

        #region ViewUnloaded Command

        /// <summary>
        /// Command to call when the view is unloaded
        /// </summary>
        public ICommand ViewUnloadedCommand { get; private set; }

        #endregion

        #endregion

        #region Properties

        /// <summary>
        /// Loaded in ViewLoaded. CardRegistrationAutoFill chooses between swipe plus partial entry
        /// and full manual entry, and decides whether Reset skips the swipe step.
        /// </summary>
        private USATConfiguration usatConfig;

        #region BannerMessage Property

        private string _bannerMessage;

        public string BannerMessage
        {
            get
            {
                return _bannerMessage;
            }
            set
            {
                _bannerMessage = value;
                RaisePropertyChanged("BannerMessage");
            }
        }

        #endregion

        #region StartMessage Property

        private string _startMessage;

        public string StartMessage
        {
            get
            {
                return _startMessage;
            }
            set
            {
                _startMessage = value;
                RaisePropertyChanged("StartMessage");
            }
        }

        #endregion

        #region FinshedMessage Property

        /// <summary>
        /// Text for the completed step, chosen by RegistrationSubmitted from the result.
        /// </summary>
        private string _finshedMessage;

        public string FinshedMessage
        {
            get
            {
                return _finshedMessage;
            }
            set
            {
                _finshedMessage = value;
                RaisePropertyChanged("FinshedMessage");
            }
        }

        #endregion

        #region CardMessage Property

        /// <summary>
        /// Copy of cardNumber, refreshed on every SetVisibilities call and empty until a number has
        /// been assembled.
        /// </summary>
        private string _cardMessage;

        public string CardMessage
        {
            get
            {
                return _cardMessage;
            }
            set
            {
                _cardMessage = value;
                RaisePropertyChanged("CardMessage");
            }
        }

        #endregion

        #region Instructions Property

        private string _instructions;

        public string Instructions
        {
            get
            {
                return _instructions;
            }
            set
            {
                _instructions = value;
                RaisePropertyChanged("Instructions");
            }
        }

        #endregion        

        #region CardPrefix Property

        /// <summary>
        /// The four characters after ';' in the swiped data; in auto-fill mode they go in front of
        /// the typed digits.
        /// </summary>
        private string _cardPrefix;

        public string CardPrefix
        {
            get
            {
                return _cardPrefix;
            }
            set
            {
                _cardPrefix = value;
                RaisePropertyChanged("CardPrefix");
            }
        }

        #endregion

        #region CardLast4 Property

        /// <summary>
        /// Holds three characters, the ones just before '=' in the swiped data, which are appended
        /// after the typed digits.
        /// </summary>
        private string _cardLast4;

        public string CardLast4
        {
            get
            {
                return _cardLast4;
            }
            set
            {
                _cardLast4 = value;
                RaisePropertyChanged("CardLast4");
            }
        }

        #endregion

        #region CardFullVisible Property

        /// <summary>
        /// Visible when auto-fill is off, so the whole number is typed; CardAutoVisible is always
        /// set to the opposite.
        /// </summary>
        private Visibility _cardFullVisible;

        public Visibility CardFullVisible
        {
            get
            {
                return _cardFullVisible;
            }
            set
            {
                _cardFullVisible = value;
                RaisePropertyChanged("CardFullVisible");
            }
        }

        #endregion

        #region CardAutoVisible Property

        private Visibility _cardAutoVisible;

        public Visibility CardAutoVisible
        {
            get
            {
                return _cardAutoVisible;
            }
            set
            {
                _cardAutoVisible = value;
                RaisePropertyChanged("CardAutoVisible");
            }
        }

        #endregion

        #region PasswordText Property

        /// <summary>
        /// Placeholder text over the password box, not the password itself. It is cleared on focus,
        /// and again when validation fails.
        /// </summary>
        private string _passwordText;

        public string PasswordText
        {
            get
            {
                return _passwordText;
            }
            set
            {
                _passwordText = value;
                RaisePropertyChanged("PasswordText");
            }
        }

        #endregion

        #region PasswordDescColor Property

        private Brush _passwordDescColor;

        public Brush PasswordDescColor
        {
            get
            {
                return _passwordDescColor;
            }
            set
            {
                _passwordDescColor = value;
                RaisePropertyChanged("PasswordDescColor");
            }
        }

        #endregion

        #region CancelVisible Property

        private Visibility _cancelVisible;

        public Visibility CancelVisible
        {
            get
            {
                return _cancelVisible;
            }
            set
            {
                _cancelVisible = value;
                RaisePropertyChanged("CancelVisible");
            }
        }

        #endregion

        #region GoBackNextVisible Property

        /// <summary>
        /// SetVisibilities shows Back and Next on steps 1 to 3, and Cancel on steps 0 to 3.
        /// </summary>
        private Visibility _goBackNextVisible;

        public Visibility GoBackNextVisible
        {
            get
            {
                return _goBackNextVisible;
            }
            set
            {
                _goBackNextVisible = value;
                RaisePropertyChanged("GoBackNextVisible");
            }
        }

        #endregion

        #region ButtonSpan Property

        /// <summary>
        /// Set to 3 on the start step and in Reset, where Back and Next are hidden, and to 1 on
        /// every other step.
        /// </summary>
        private int _buttonSpan;

        public int ButtonSpan
        {
            get
            {
                return _buttonSpan;
            }
            set
            {
                _buttonSpan = value;
                RaisePropertyChanged("ButtonSpan");
            }
        }

        #endregion

        #region StepVisibilities Property

        /// <summary>
        /// One entry per step index, nine from the constructor, so steps 0 to 5 fit. After Reset or
        /// SetVisibilities exactly one entry is Visible. Elements are changed in place, which
        /// raises no notification, so callers raise StepVisibilities by hand afterwards.
        /// </summary>
        private Visibility[] _stepVisibilities;

        public Visibility[] StepVisibilities
        {
            get
            {
                return _stepVisibilities;
            }
            set
            {
                _stepVisibilities = value;
                RaisePropertyChanged("StepVisibilities");
            }
        }

        #endregion

        #region IsCardNumberFocused Property

        /// <summary>
        /// Set true when SetVisibilities is asked to focus step 1; this class sets it back to false
        /// only in ViewLoaded.
        /// </summary>
        private bool _isCardNumberFocused;

        public bool IsCardNumberFocused
        {
            get
            {
                return _isCardNumberFocused;
            }
            set
            {
                _isCardNumberFocused = value;
                RaisePropertyChanged("IsCardNumberFocused");
            }
        }

        #endregion

        #region IsFirstNameFocused Property

        private bool _isFirstNameFocused;

        public bool IsFirstNameFocused
        {
            get
            {
                return _isFirstNameFocused;
            }
            set
            {
                _isFirstNameFocused = value;
                RaisePropertyChanged("IsFirstNameFocused");
            }
        }

        #endregion

        #region Registration Property

        /// <summary>
        /// Form data, replaced with a fresh instance on each ViewLoaded. It is validated per step
        /// in NextStep and PreviousStep and per field in LostFocus.
        /// </summary>
        private NewSVCRegistration _registration;

        public NewSVCRegistration Registration
        {
            get
            {
                return _registration;
            }
            set
            {
                _registration = value;
                RaisePropertyChanged("Registration");
            }
        }

        #endregion

        #region Current Step Property

        /// <summary>
        /// Index into StepVisibilities matching CardRegistrationSteps. The starting value of 1 is
        /// overwritten with 0 by Reset when the view loads.
        /// </summary>
        private int CurrentStep = 1;

        #endregion

        #endregion

        public SVCRegistrationViewModel(iCreditHandlerService creditHdlr, DeviceService.iDeviceService devSvc, iSessionService session, iUSATCardManagerService cardManager)
        {
            OKCommand = new RelayCommand(OK);
            NextCommand = new RelayCommand(NextStep);
            PreviousCommand = new RelayCommand(PreviousStep);
            CancelCommand = new RelayCommand(Cancel);
            GotFocusCommand = new RelayCommand<string>(GotFocus);
            LostFocusCommand = new RelayCommand<string>(LostFocus);
            PasswordChangedCommand = new RelayCommand<object>(PasswordChanged);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);

            creditHandler = creditHdlr;            
            deviceService = devSvc;
            sessionService = session;
            CardManagementService = cardManager;

            List<Visibility> vis = new List<Visibility>();

            // Runs for i = 1 to 9, giving nine entries at indices 0 to 8.
            for (int i = 1; i < 10; i++)
            {
                vis.Add(Visibility.Collapsed);
            }

            StepVisibilities = vis.ToArray();

            // AutoReset is false, so Elapsed fires once, 5000 ms after Start, and then calls
            // Cancel.
            CompletedTimer = new Timer();
            CompletedTimer.Interval = 5000;
            CompletedTimer.AutoReset = false;
            CompletedTimer.Elapsed += CompletedTimer_Elapsed;
        }

        #region ViewLoaded Method
        /// <summary>
        /// Method to call when the view is loaded
        /// </summary>
        private void ViewLoaded()
        {
            // Unsubscribed in ViewUnloaded; Cancel does not remove it.
            CardManagementService.RegistrationSubmitted += CardManagementService_RegistrationSubmitted;

            // Cancel later detaches from and completes this same activity instance.
            svcRegistrationActivity = sessionService.GetActivity<iSVCRegistrationActivity>(true);
            svcRegistrationActivity.CardSwiped += SvcRegistrationActivity_CardSwiped;

            // Must come before Reset, which reads CardRegistrationAutoFill.
            usatConfig = USATExtensions.LoadFromFile(new USATConfiguration(), ((App)Application.Current).ConfigurationService);

            Registration = new NewSVCRegistration();
            CardFullVisible = (usatConfig.CardRegistrationAutoFill ? Visibility.Collapsed : Visibility.Visible);
            CardAutoVisible = (usatConfig.CardRegistrationAutoFill ? Visibility.Visible : Visibility.Collapsed);

            IsCardNumberFocused = false;
            IsFirstNameFocused = false;

            BannerMessage = String.Empty;
            StartMessage = Resources.SWIPE_STORED_VALUE_CARD_TO_BEGIN.ToUpper();
            FinshedMessage = String.Empty;
            CardMessage = String.Empty;

            // The placeholder starts gray; LostFocus turns it red on a failed password.
            PasswordText = Resources.PASSWORD.ToUpper();
            PasswordDescColor = Brushes.Gray;

            Instructions = usatConfig.CardRegistrationAutoFill ? Resources.CARD_REGISTRATION_INSTRUCTIONS_AUTO.ToUpper() : Resources.CARD_REGISTRATION_INSTRUCTIONS.ToUpper();

            // Reset goes to step 0 and, with auto-fill off, moves straight on to step 1 with
            // focus. The following call redraws that step again without requesting focus.
            Reset();
            SetVisibilities(CurrentStep);
        }

        #endregion

        #region ViewUnloaded Method

        /// <summary>
        /// Method to call when the view is unloaded
        /// </summary>
        private void ViewUnloaded()
        {
            // Hides the on-screen keyboard, which GotFocus may have left open.
            TabTip.Close();

            if (CardManagementService != null)
            {
                CardManagementService.RegistrationSubmitted -= CardManagementService_RegistrationSubmitted;
            }
        }

        #endregion

        #region CompletedTimer Elapsed Method

        /// <summary>
        /// Runs on the timer's thread, so Cancel sends the close message from there.
        /// </summary>
        private void CompletedTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Cancel();
        }

        #endregion

        #region RegistrationSubmitted Method

        private void CardManagementService_RegistrationSubmitted(object sender, CardRegistrationResult e)
        {
            // Invoke makes the property changes on the UI thread and blocks the raising thread
            // until they are done.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Every result, success or not, goes straight to the completed step, so the
                // message shows and the close timer starts.
                CurrentStep = 5;
                BannerMessage = String.Empty;

                // A success message is shown exactly as received, and an error message is
                // upper-cased. Any other result shows the thank-you text.
                switch (e.RegistrationResult)
                {
                    case RegistrationResult.SUCCESS:
                        FinshedMessage = e.Message;
                        break;
                    case RegistrationResult.TIMEOUT:
                        FinshedMessage = Resources.REGISTRATION_TIMEOUT.ToUpper();
                        break;
                    case RegistrationResult.ERROR:
                        FinshedMessage = e.Message.ToUpper();
                        break;
                    default:
                        FinshedMessage = Resources.THANK_YOU.ToUpper();
                        break;
                }
                SetVisibilities(CurrentStep);
            });
        }
        
        #endregion

        #region SvcRegistrationActivity_CardSwiped Method

        /// <summary>
        /// With no ';' in the data, the first check only needs four characters, and the prefix is
        /// then taken from the start of the string. On a good read at step 0, NextStep moves to
        /// step 1 without validating.
        /// </summary>
        private void SvcRegistrationActivity_CardSwiped(object sender, string e)
        {
            // A null, empty or malformed swipe returns the screen to the start step and shows the
            // invalid-card prompt with a line break inserted.
            if(string.IsNullOrEmpty(e) || e.IndexOf(';') + 5 > e.Length || e.IndexOf('=') < 3)
            {
                cardNumber = string.Empty;
                Reset();
                // With auto-fill off, Reset has already moved on to step 1, so this redraws that
                // step.
                SetVisibilities(CurrentStep);
                // Set after SetVisibilities, because SetVisibilities clears StartMessage.
                StartMessage = string.Format(Resources.INVALID_CARD_DETECTED.ToUpper(), Environment.NewLine);
            }
            else
            {
                // The prefix is the four characters after ';' and the last part the three before
                // '='. For ";1234...567=...", the prefix is "1234" and the last part is "567".
                CardPrefix = e.Substring(e.IndexOf(';') + 1, 4);
                // The guard requires '=' at index 3 or later, so three characters always exist
                // before it.
                CardLast4 = e.Substring(e.IndexOf('=') - 3, 3);
                // Cleared so CardMessage stays empty until the typed digits are joined with the
                // prefix and suffix in LostFocus.
                cardNumber = String.Empty;
                NextStep();
            }
        }

        #endregion

        #region Next Step Method

        /// <summary>
        /// Advances one step only when Registration.Validate returns Success for the current step's
        /// fields. A failed check leaves both the step and the screen as they were.
        /// </summary>
        private void NextStep()
        {
            int testValue = (int)CardRegistrationValidationResult.Success;

            // Step 0 has no fields, so it advances without validation and always asks for focus.
            if (CurrentStep > 0)
            {
                testValue = Registration.Validate(CurrentStep);

                if (testValue == (int)CardRegistrationValidationResult.Success)
                {
                    CurrentStep++;
                    // Focus is requested only when arriving at step 2. Moving from step 3 to step
                    // 4 sends the registration inside SetVisibilities.
                    SetVisibilities(testValue, CurrentStep == 2);
                }
            }
            else
            {
                CurrentStep++;
                SetVisibilities(testValue, true);
            }
        }

        #endregion

        #region Previous Step Method
        
        /// <summary>
        /// Steps back one, never below 0, then redraws. Landing on step 1 or 2 moves focus to that
        /// step's first field.
        /// </summary>
        private void PreviousStep()
        {
                if (CurrentStep > 0)
                {
                    // From step 1 this returns to the swipe step, even when auto-fill is off.
                    CurrentStep--;
                }
                else
                {
                    CurrentStep = 0;
                }
            
                SetVisibilities(Registration.Validate(CurrentStep), (CurrentStep == 1 || CurrentStep == 2));
        }

        #endregion
        
        #region GotFocus Method
        
        /// <summary>
        /// Receives the field name from the view, then closes and reopens the on-screen keyboard
        /// around clearing that field's value.
        /// </summary>
        private void GotFocus(string value)
        {
            TabTip.Close();

            // Only the placeholder is cleared here. The gray colour also undoes a red set by a
            // failed check.
            if (value == "Password")
            {
                // Clear the Password Description
                PasswordText = String.Empty;
                PasswordDescColor = Brushes.Gray;
            }
            else
            {
                // Clear the field's value
                Registration.ClearField(value);
            }

            TabTip.Open();
        }
        
        #endregion

        #region LostFocus Method
        
        /// <summary>
        /// Validates the field just left, by name rather than by step, then redraws. The redraw
        /// also copies the cardNumber built here into CardMessage.
        /// </summary>
        private async void LostFocus(string value)
        {
            int result = (int)CardRegistrationValidationResult.Success;

            if (value == "Password")
            {
                // Validate the password
                result = Registration.Validate(value);

                // Check to see if the password is not valid
                if (result > (int)CardRegistrationValidationResult.Success)
                {
                    // Clear the password
                    PasswordText = String.Empty;
                    PasswordDescColor = Brushes.Red;
                }

                SetVisibilities(result);
            }
            else if (value == "CardNumberFull")
            {
                // Keeps only digits, so spaces or dashes are dropped, and then cuts to at most 19.
                cardNumber = new string(Registration.CardNumberFull.Where(x => Char.IsDigit(x)).ToArray());

                if (cardNumber.Length > 19)
                {
                    cardNumber = cardNumber.Substring(0, 19);
                }
                               
                result = Registration.Validate(value);

                SetVisibilities(result);
            }
            else if (value == "CardNumberAuto")
            {
                // Only the middle digits are typed, at most 12. With prefix "1234", typed "5678
                // 9012" and suffix "567", cardNumber becomes "123456789012567".
                var partialCard = new string(Registration.CardNumberAuto.Where(x => Char.IsDigit(x)).ToArray());

                if(partialCard.Length > 12)
                {
                    partialCard = partialCard.Substring(0, 12);
                }

                cardNumber = CardPrefix + partialCard + CardLast4;
                result = Registration.Validate(value);

                SetVisibilities(result);
            }
            else
            {
                // Validate the field
                result = Registration.Validate(value);

                SetVisibilities(result);
            }

            await Task.Delay(250);
        }
        
        #endregion

        #region Cancel Method
        
        /// <summary>
        /// Ends the session: stops the close timer, detaches the swipe handler, completes the
        /// activity and asks the host to close the dialog. It needs the activity that ViewLoaded
        /// obtained.
        /// </summary>
        public void Cancel()
        {
            // Stopped first, so a timer still pending after a manual cancel cannot call Cancel a
            // second time.
            CompletedTimer.Stop();

            CurrentStep = 0;
            svcRegistrationActivity.CardSwiped -= SvcRegistrationActivity_CardSwiped;
            sessionService.Complete(svcRegistrationActivity);

            //close the registration control
            MessengerInstance.Send<NotificationMessage<DialogWindowMessage>>(
                new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage()
                {
                    UserControlType = null,
                }, "CloseSVCRegistration"));         
        }
        
        #endregion

        #region Reset Method
        
        /// <summary>
        /// Returns to step 0, the swipe step, with only Cancel shown. It reads usatConfig, so it
        /// must not run before ViewLoaded has loaded it.
        /// </summary>
        public void Reset()
        {
            CurrentStep = 0;

            for (int i = 0; i < StepVisibilities.Length; i++ )
            {
                StepVisibilities[i] = Visibility.Collapsed;
            }

            CancelVisible = Visibility.Visible;
            GoBackNextVisible = Visibility.Collapsed;
            StepVisibilities[CurrentStep] = Visibility.Visible;
            RaisePropertyChanged("StepVisibilities");

            ButtonSpan = 3;

            // With auto-fill off no swipe is needed, so NextStep goes straight to step 1 and
            // focuses the card number field.
            if (!usatConfig.CardRegistrationAutoFill)
            {
                NextStep();
            }
        }
        
        #endregion

        #region SetVisibilities Method
        
        /// <summary>
        /// Redraws the screen for CurrentStep. It collapses every step and shows the current one,
        /// sets Cancel and Back/Next visibility, then applies step-specific text, focus or actions.
        /// Each call at step 4 sends a registration, and each call at step 5 starts the timer if it
        /// is stopped.
        /// </summary>
        private void SetVisibilities(int testValue, bool setFocus = false)
        {
            int i;

            // Hide all of the visibilities
            for (i = 0; i < StepVisibilities.Length; i++)
            {
                StepVisibilities[i] = Visibility.Collapsed;
            }

            ButtonSpan = 1;
            BannerMessage = string.Empty;
            StartMessage = String.Empty;
            CardMessage = string.IsNullOrEmpty(cardNumber) ? String.Empty : cardNumber ?? "";
            
            // CurrentStep must lie within 0 to 8 here, or the array index fails.
            StepVisibilities[CurrentStep] = Visibility.Visible;
            RaisePropertyChanged("StepVisibilities");

            CancelVisible = (CurrentStep >= 0 && CurrentStep <= 3) ? Visibility.Visible : Visibility.Collapsed;
            GoBackNextVisible = (CurrentStep > 0 && CurrentStep <= 3) ? Visibility.Visible : Visibility.Collapsed;

            switch (CurrentStep)
            {
                case (int)CardRegistrationSteps.CardInput:
                    ButtonSpan = 3;
                    StartMessage = Resources.SWIPE_STORED_VALUE_CARD_TO_BEGIN.ToUpper();
                    break;

                case (int)CardRegistrationSteps.AccountNumberPassword:
                    // Store Card Information
                    BannerMessage = Resources.FILL_IN_CARD_NUMBER_AND_SECURITY_CODE.ToUpper();

                    if(setFocus)
                    {
                        IsCardNumberFocused = true;
                    }

                    break;

                case (int)CardRegistrationSteps.AccountInfo:
                    // Account Information
                    BannerMessage = Resources.ENTER_NEW_ACCOUNT_INFO.ToUpper();
                    
                    if(setFocus)
                    {
                        IsFirstNameFocused = true;
                    }

                    break;

                case (int)CardRegistrationSteps.Review:
                    // Registration Review
                    BannerMessage = Resources.REVIEW_AND_PRESS_NEXT.ToUpper();
                    break;

                case (int)CardRegistrationSteps.Submitted:
                    // The account name is either an email address or a mobile number.
                    // EmailIsAccountName decides which CardRegistration field receives it and
                    // which communication type is used.
                    var emailIsPrimary = Registration.EmailIsAccountName;

                    CardRegistrationCommunicationType commType = emailIsPrimary ? CardRegistrationCommunicationType.Email : CardRegistrationCommunicationType.Mobile;
                    string mobile = emailIsPrimary ? string.Empty : Registration.AccountName;
                    string email = emailIsPrimary ? Registration.AccountName : string.Empty;

                    CardRegistration reg = new CardRegistration()
                    {
                        CardSecurityCode = Registration.CardSecurityCode,
                        CardNumber = this.cardNumber,
                        CommunicationType = commType,
                        EmailAddress = email,
                        FirstName = Registration.FirstName,
                        LastName = Registration.LastName,
                        MobileNumber = mobile,
                        Password = Registration.Password
                    };

                    // The outcome arrives later through RegistrationSubmitted, which moves the
                    // screen to step 5.
                    CardManagementService.RegisterNewCard(reg);
                    break;

                case (int)CardRegistrationSteps.Completed:
                    // The timer is started only when it is not already running, so a redraw at
                    // step 5 while it runs leaves it alone.
                    if(!CompletedTimer.Enabled)
                    {
                        CompletedTimer.Start();
                    }
                    break;

                default:
                    // Any step outside 0 to 5 starts over from the swipe step.
                    this.Reset();
                    break;
            }
        }
        
        #endregion

        #region PasswordChanged Method
        
        /// <summary>
        /// The view passes the PasswordBox itself, because its Password property cannot be
        /// data-bound. Any other parameter type is ignored.
        /// </summary>
        private void PasswordChanged(object control)
        {
            if (control is PasswordBox)
            {
                PasswordBox pbox = (control as PasswordBox);
                Registration.Password = pbox.Password;
            }
        }
        
        #endregion

        #region OK Method

        /// <summary>
        /// OK ends the session in exactly the same way as Cancel.
        /// </summary>
        private void OK()
        {
            Cancel();
        }

        #endregion
    }

    /// <summary>
    /// The steps of the registration screen, as CurrentStep counts them.
    /// </summary>
    public enum CardRegistrationSteps
    {
        /// <summary>
        /// Swipe step; Reset moves past it when auto-fill is off.
        /// </summary>
        CardInput = 0,
        AccountNumberPassword = 1,
        AccountInfo = 2,
        Review = 3,
        /// <summary>
        /// Reaching this step sends the registration from SetVisibilities.
        /// </summary>
        Submitted = 4,
        /// <summary>
        /// Set directly by RegistrationSubmitted; shows FinshedMessage and starts the close timer.
        /// </summary>
        Completed = 5
    }

    /// <summary>
    /// NewSVCRegistration.Validate returns the number of fields in error; Success is none.
    /// </summary>
    public enum CardRegistrationValidationResult
    {
        Success = 0
    }
}
