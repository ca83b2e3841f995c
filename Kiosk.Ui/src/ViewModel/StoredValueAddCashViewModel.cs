/*
 * Drives the screen where a customer feeds bills into the kiosk to reload a stored value card.
 * When the view loads, it fills three localized messages and fetches the cash reload activity from
 * the session. It then hands that activity InfoTransaction, listens for BillInserted and starts
 * the reload. Each inserted bill rewrites the messages with the activity's reload total and the
 * balance carried by the event. InfoTransaction must hold stored value info before the view loads.
 * Done ends the reload and routes to a processing dialog when the total is positive, or back to
 * account management when it is not.
 */
using DeviceService.Devices;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Activities;
using Kiosk.Ui.Model;
using System;
using System.Windows;
using System.Windows.Input;

namespace Kiosk.Ui.ViewModel
{
    public class StoredValueAddCashViewModel : ViewModelBase
    {
        #region Private Fields

        private string _addCashMessage;
        private string _addCashMessage1;
        private string _addCashMessage2;
        private string _doneText;

        #endregion Private Fields

        #region Public Properties

        public ICommand DoneCommand { get; private set; }

        public ICommand ViewLoadedCommand { get; private set; }

        public ICommand ViewUnloadedCommand { get; private set; }

        /// <summary>
        /// Must hold stored value info before ViewLoaded runs, which reads its balance and hands
        /// the whole transaction to the reload activity.
        /// </summary>
        public CreditHandler.TransactionDto InfoTransaction { get; set; }

        public string AddCashMessage
        {
            get { return _addCashMessage; }
            set
            {
                _addCashMessage = value;
                RaisePropertyChanged("AddCashMessage");
            }
        }

        public string AddCashMessage1
        {
            get { return _addCashMessage1; }
            set
            {
                _addCashMessage1 = value;
                RaisePropertyChanged("AddCashMessage1");
            }
        }

        public string AddCashMessage2
        {
            get { return _addCashMessage2; }
            set
            {
                _addCashMessage2 = value;
                RaisePropertyChanged("AddCashMessage2");
            }
        }

        public string DoneText
        {
            get
            {
                return _doneText;
            }

            set
            {
                _doneText = value;
                RaisePropertyChanged("DoneText");
            }
        }

        #endregion Public Properties

        #region Private Fields

        private LanguageService.iLanguageService languageService;
        private SessionService.iSessionService sessionService;
        private CreditHandler.iCreditHandlerService creditHandlerService;
        /// <summary>
        /// Taken from the session on each load and used by the bill handler, ViewUnloaded and Done,
        /// so all three rely on ViewLoaded having run first.
        /// </summary>
        private iStoredValueCashReloadActivity storedValueCashReloadActivity;

        #endregion Private Fields

        #region Public Constructors

        public StoredValueAddCashViewModel(SessionService.iSessionService sessionService,
                                      CreditHandler.iCreditHandlerService creditHandler, LanguageService.iLanguageService lngSvc)
        {
            this.sessionService = sessionService;
            this.creditHandlerService = creditHandler;
            this.languageService = lngSvc;
            DoneCommand = new RelayCommand(Done);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);

            ((App)Application.Current).ServicesRestarted += StoredValueAddCashViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void StoredValueAddCashViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            // Only the session and credit handler services are replaced; languageService keeps the
            // instance given to the constructor.
            this.sessionService = ((App)Application.Current).SessionService;
            this.creditHandlerService = ((App)Application.Current).CreditHandlerService;
        }

        #endregion Public Constructors

        #region Private Methods

        private void ViewLoaded()
        {
            // The stored value name and a line break are passed as format arguments 0 and 1, so
            // the localized template decides where each appears.
            AddCashMessage = string.Format(languageService.GetValueToUpper("STORED_VALUE_CARD_ADD_CASH"), creditHandlerService.GetStoredValueName(), Environment.NewLine);
            // No bill has been counted yet, so the reload total shows as zero in the current
            // culture's currency format, for example $0.00 under en-US.
            AddCashMessage1 = string.Format(languageService.GetValueToUpper("STORED_VALUE_CARD_ADD_CASH1"), (0).ToString("c"));
            // The starting balance comes from InfoTransaction; later bills replace it with the
            // balance carried by each BillInserted event.
            AddCashMessage2 = string.Format(languageService.GetValueToUpper("STORED_VALUE_CARD_ADD_CASH2"), InfoTransaction.StoredValueInfo.Balance.ToString("c"));

            DoneText = languageService.GetValueToUpper("DONE");

            // SetInfoTransaction and the subscription come before Reload, so the activity already
            // has the transaction and any BillInserted raised once reloading starts reaches the
            // handler.
            storedValueCashReloadActivity = sessionService.GetActivity<iStoredValueCashReloadActivity>();
            storedValueCashReloadActivity.SetInfoTransaction(InfoTransaction);
            storedValueCashReloadActivity.BillInserted += StoredValueCashReloadActivity_BillInserted;
            storedValueCashReloadActivity.Reload();
        }

        private void ViewUnloaded()
        {
            // Blanks the messages so a later load shows empty text until ViewLoaded refills them.
            AddCashMessage = AddCashMessage1 = AddCashMessage2 = string.Empty;
            // ViewLoaded adds this handler on every load, so removing it here keeps one
            // subscription per load instead of stacking repeats on the activity.
            storedValueCashReloadActivity.BillInserted -= StoredValueCashReloadActivity_BillInserted;
        }

        private void StoredValueCashReloadActivity_BillInserted(object sender, CreditHandler.TransactionDto e)
        {
            // Invoke runs the property updates through the UI thread's dispatcher whatever thread
            // raises the event, and blocks that thread until they finish.
            Application.Current.Dispatcher.Invoke(() =>
            {
                AddCashMessage = string.Format(languageService.GetValueToUpper("STORED_VALUE_CARD_ADD_CASH"), creditHandlerService.GetStoredValueName(), Environment.NewLine);
                // The total is read from the activity rather than the event, while the balance
                // below comes from the event's transaction e rather than InfoTransaction.
                AddCashMessage1 = string.Format(languageService.GetValueToUpper("STORED_VALUE_CARD_ADD_CASH1"), storedValueCashReloadActivity.GetTotalReloadAmount().ToString("c"));
                AddCashMessage2 = string.Format(languageService.GetValueToUpper("STORED_VALUE_CARD_ADD_CASH2"), e.StoredValueInfo.Balance.ToString("c"));
            });
        }
        private void Done()
        {
            // A positive total, for example 20.00, opens the processing dialog with timeout 5000;
            // a total of 0 returns to account management with timeout 10000.
            if (storedValueCashReloadActivity.GetTotalReloadAmount() > 0.0m)
            {
                Messenger.Default.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage<DialogWindowMessage>(
                                           new DialogWindowMessage()
                                           {
                                               UserControlType = typeof(View.AddCashProcessingControl),
                                               DialogTimeout = new DialogTimeoutMessage { Timeout = 5000 }
                                           }, "AddCashProcessing"));
            }
            else 
            {
                Messenger.Default.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage<DialogWindowMessage>(
                                           new DialogWindowMessage()
                                           {
                                               UserControlType = typeof(View.StoredValueManageAccountControl),
                                               DialogTimeout = new DialogTimeoutMessage { Timeout = 10000 }
                                           }, "ManageAccount"));
            }
            // Runs after either message is sent, so the reload is ended on both paths.
            storedValueCashReloadActivity.EndReload();
        }
        #endregion Private Methods
    }
}
