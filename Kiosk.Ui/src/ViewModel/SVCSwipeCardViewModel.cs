/*
 * Handles the card-swipe step of stored-value card registration. On load it takes the registration
 * activity from the session and listens for its CardSwiped event; unload removes that handler from
 * the same activity instance. A swipe string that fails the format check only changes
 * StartMessage. A valid swipe has its first four card characters and the three before '=' cut out
 * and stored on SVCCardInfoViewModel, after which a GetCardNumbers message switches the dialog to
 * SVCCardInfoControl. Cancel completes the activity and closes the dialog.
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
using System.Timers;
using System.Windows;
using System.Windows.Input;
using USATCardManager;

namespace Kiosk.Ui.ViewModel
{
    public class SVCSwipeCardViewModel : ViewModelBase
    {

        #region Properties
        private string _startMessage;
        public string StartMessage
        {
            get { return _startMessage; }
            set
            {
                _startMessage = value;
                RaisePropertyChanged("StartMessage");
            }
        }
        private string _cardPrefix;
        public string CardPrefix
        {
            get { return _cardPrefix; }
            set
            {
                _cardPrefix = value;
                RaisePropertyChanged("CardPrefix");
            }
        }

        private string _cardLast4;
        public string CardLast4
        {
            get { return _cardLast4; }
            set
            {
                _cardLast4 = value;
                RaisePropertyChanged("CardLast4");
            }
        }
        #endregion Properties

        #region Commands
        public ICommand CancelCommand { get; private set; }
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }
        #endregion Commands

        #region Language Strings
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
        #endregion Language Strings

        private Logger logger = LogManager.GetCurrentClassLogger();

        private iCreditHandlerService creditHandler;
        private iSVCRegistrationActivity svcRegistrationActivity;
        private iDeviceService deviceService;
        private iSessionService sessionService;
        private iUSATCardManagerService CardManagementService;
        private Timer CompletedTimer;

        private int CurrentStep = 1;
        private iLanguageService languageService;
        private string cardNumber;

        public SVCSwipeCardViewModel(iDeviceService devSvc, iSessionService session, iLanguageService lngSvc)
        {
            deviceService = devSvc;
            sessionService = session;
            languageService = lngSvc;

            CancelCommand = new RelayCommand(Cancel);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);

            ((App)Application.Current).ServicesRestarted += SVCSwipeCardViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void SVCSwipeCardViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            this.deviceService = ((App)Application.Current).DeviceService;
            this.sessionService = ((App)Application.Current).SessionService;
        }

        private void ViewLoaded()
        {
            // The activity fetched here is kept in the field so ViewUnloaded and Cancel use the
            // same instance.
            svcRegistrationActivity = sessionService.GetActivity<iSVCRegistrationActivity>(true);

            // Paired with the removal in ViewUnloaded; otherwise a second load would attach a
            // second handler and each swipe would be processed twice.
            svcRegistrationActivity.CardSwiped += SvcRegistrationActivity_CardSwiped;

            StartMessage = languageService.GetValueToUpper("SWIPE_STORED_VALUE_CARD_TO_BEGIN");
            CancelText = languageService.GetValueToUpper("CANCEL");
        }

        private void ViewUnloaded() {

            // Removes the handler from the activity fetched at load, which assumes ViewLoaded has
            // already run.
            svcRegistrationActivity.CardSwiped -= SvcRegistrationActivity_CardSwiped;

                }

        private void Cancel()
        {
            sessionService.Complete(svcRegistrationActivity);
            MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>
                 (new DialogWindowMessage() { UserControlType = null }, "CloseSVCRegistration"));
        }

        /// <summary>
        /// e is the raw swipe data. An empty or malformed swipe leaves the user on this screen
        /// with an invalid-card message.
        /// </summary>
        private void SvcRegistrationActivity_CardSwiped(object sender, string e)
        {
            // The second test requires at least four characters after the first ';'. For example,
            // ";123" gives 0 + 5 = 5 > 4 and is rejected, while ";1234" gives 5 > 5, which is
            // false, so it passes.
            if (string.IsNullOrEmpty(e) || e.IndexOf(';') + 5 > e.Length || e.IndexOf('=') < 3)
            {
                cardNumber = string.Empty;
                // Environment.NewLine is passed as format argument {0}, so a placeholder in the
                // localized text becomes a line break.
                StartMessage = string.Format(languageService.GetValueToUpper("INVALID_CARD_DETECTED"), Environment.NewLine);
                return;
            }

            SVCCardInfoViewModel parent = SimpleIoc.Default.GetInstance<SVCCardInfoViewModel>();
            // Takes the 4 characters right after the first ';' and the 3 characters just before
            // the first '='. For ";1234567890=..." that gives "1234" and "890". Data that is
            // shorter than this or lacks '=' at position 3 or later is treated as an invalid card.
            parent.CardPrefix = e.Substring(e.IndexOf(';') + 1, 4);
            parent.CardLast3 = e.Substring(e.IndexOf('=') - 3, 3);

            // The message is sent on the UI thread because the dialog switches controls in
            // response, whatever thread raised CardSwiped.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>
               (new DialogWindowMessage() { UserControlType = typeof(SVCCardInfoControl) }, "GetCardNumbers"));
            }));
        }
    }
}
