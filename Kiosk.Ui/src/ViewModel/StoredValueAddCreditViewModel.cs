/*
 * Offers up to four preset credit amounts for topping up a stored value card by card payment. The
 * constructor loads the defaults "10,25,50". Each ViewLoaded reloads the amounts from the
 * configured reload amounts setting and sets the localized captions. Every amount fills a matching
 * trio of raw text, currency caption and visibility properties that the buttons bind to. Choosing
 * an amount passes it and InfoTransaction to the add credit present card view model and asks for
 * its dialog. Cancel asks for the manage account dialog instead.
 */
using ConfigurationService;
using DeviceService;
using DeviceService.Devices;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Activities;
using Kiosk.Ui.Model;
using NLog;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using CreditHandler;
using LanguageService;
using SessionService;

namespace Kiosk.Ui.ViewModel
{
    public class StoredValueAddCreditViewModel : ViewModelBase
    {
        #region Private Fields
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private string addCredit1Text;
        private Visibility addCredit1Visibility;
        private string addCredit1Amount;
        private string addCredit2Text;
        private Visibility addCredit2Visibility;
        private string addCredit2Amount;
        private string addCredit3Text;
        private Visibility addCredit3Visibility;
        private string addCredit3Amount;
        private string addCredit4Text;
        private Visibility addCredit4Visibility;
        private string addCredit4Amount;
        private string _svAddCreditText;
        private string _cancelText;

        LanguageService.iLanguageService languageService;

        /// <summary>
        /// Supplies the comma separated reload amounts read on each view load.
        /// </summary>
        iConfigurationService configurationService;

        #endregion Private Fields

        #region Public Constructors
        public ICommand CancelCommand { get; private set; }

        public ICommand AddCreditCommand { get; private set; }

        public ICommand ViewLoadedCommand { get; private set; }

        public string AddCredit1Text
        {
            get
            {
                return addCredit1Text;
            }

            set
            {
                addCredit1Text = value;
                RaisePropertyChanged("AddCredit1Text");
            }
        }

        public Visibility AddCredit1Visibility
        {
            get
            {
                return addCredit1Visibility;
            }

            set
            {
                addCredit1Visibility = value;
                RaisePropertyChanged("AddCredit1Visibility");
            }
        }

        public string AddCredit1Amount
        {
            get
            {
                return addCredit1Amount;
            }

            set
            {
                addCredit1Amount = value;
                RaisePropertyChanged("AddCredit1Amount");
            }
        }

        public string AddCredit2Text
        {
            get
            {
                return addCredit2Text;
            }

            set
            {
                addCredit2Text = value;
                RaisePropertyChanged("AddCredit2Text");
            }
        }

        public Visibility AddCredit2Visibility
        {
            get
            {
                return addCredit2Visibility;
            }

            set
            {
                addCredit2Visibility = value;
                RaisePropertyChanged("AddCredit2Visibility");
            }
        }

        public string AddCredit2Amount
        {
            get
            {
                return addCredit2Amount;
            }

            set
            {
                addCredit2Amount = value;
                RaisePropertyChanged("AddCredit2Amount");
            }
        }

        public string AddCredit3Text
        {
            get
            {
                return addCredit3Text;
            }

            set
            {
                addCredit3Text = value;
                RaisePropertyChanged("AddCredit3Text");
            }
        }

        public Visibility AddCredit3Visibility
        {
            get
            {
                return addCredit3Visibility;
            }

            set
            {
                addCredit3Visibility = value;
                RaisePropertyChanged("AddCredit3Visibility");
            }
        }

        public string AddCredit3Amount
        {
            get
            {
                return addCredit3Amount;
            }

            set
            {
                addCredit3Amount = value;
                RaisePropertyChanged("AddCredit3Amount");
            }
        }

        public string AddCredit4Text
        {
            get
            {
                return addCredit4Text;
            }

            set
            {
                addCredit4Text = value;
                RaisePropertyChanged("AddCredit4Text");
            }
        }

        public Visibility AddCredit4Visibility
        {
            get
            {
                return addCredit4Visibility;
            }

            set
            {
                addCredit4Visibility = value;
                RaisePropertyChanged("AddCredit4Visibility");
            }
        }

        public string AddCredit4Amount
        {
            get
            {
                return addCredit4Amount;
            }

            set
            {
                addCredit4Amount = value;
                RaisePropertyChanged("AddCredit4Amount");
            }
        }

        /// <summary>
        /// Handed unchanged to the present card view model when an amount is chosen.
        /// </summary>
        public TransactionDto InfoTransaction { get; set; }

        public string SVAddCreditText
        {
            get
            {
                return _svAddCreditText;
            }

            set
            {
                _svAddCreditText = value;
                RaisePropertyChanged("SVAddCreditText");
            }
        }

        public string CancelText
        {
            get
            {
                return _cancelText;
            }

            set
            {
                _cancelText = value;
                RaisePropertyChanged("CancelText");
            }
        }

        public StoredValueAddCreditViewModel(LanguageService.iLanguageService languageService, iConfigurationService configurationService)
        {
            this.languageService = languageService;       
            this.configurationService = configurationService;
            CancelCommand = new RelayCommand(Cancel);
            // AddCredit receives the chosen button's command parameter as a string.
            AddCreditCommand = new RelayCommand<string>(AddCredit);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            // With these defaults, buttons one to three show 10, 25 and 50 and the fourth is
            // hidden before any view load; the defaults also remain when the configured setting is
            // empty.
            LoadAmounts("10,25,50");
        }

        #endregion Public Constructors

        #region Private Methods
        private void ViewLoaded()
        {
            // A null or empty setting leaves the current amounts untouched, so the constructor's
            // defaults or the previous load's values stay on screen.
            LoadAmounts(configurationService.GetValue(SettingNames.CREDITHANDLER_CREDITHANDLERCCRELOADAMOUNTS));
            SVAddCreditText = languageService.GetValueToUpper ("STORED_VALUE_ADD_CREDIT");
            CancelText = languageService.GetValueToUpper("CANCEL");

        }

        private void LoadAmounts(string amountsSetting)
        {
            // Empty input returns with every property unchanged, including the visibilities.
            if (!string.IsNullOrEmpty(amountsSetting))
            {
                // Trim only strips the ends of the whole setting. Spaces around inner entries are
                // left for decimal.TryParse, which accepts leading and trailing white space, while
                // the AddCreditNAmount strings keep them.
                string[] amounts = amountsSetting.Trim().Split(',');

                decimal amount1;
                // Each slot checks its own index and parse separately, so "5,abc,20" shows slots 1
                // and 3 and hides slot 2; with only three entries, slot 4 is hidden too.
                if (amounts.Length >= 1 && decimal.TryParse(amounts[0], out amount1))
                {
                    // The raw entry is kept as the command parameter while the parsed value
                    // becomes the caption, for example "25" becomes $25.00 under en-US. Both
                    // parsing and formatting use the current culture.
                    AddCredit1Amount = amounts[0];
                    AddCredit1Text = amount1.ToString("c");
                    AddCredit1Visibility = Visibility.Visible;
                }
                else
                    AddCredit1Visibility = Visibility.Hidden;

                decimal amount2;
                if (amounts.Length >= 2 && decimal.TryParse(amounts[1], out amount2))
                {
                    AddCredit2Amount = amounts[1];
                    AddCredit2Text = amount2.ToString("c");
                    AddCredit2Visibility = Visibility.Visible;
                }
                else
                    AddCredit2Visibility = Visibility.Hidden;

                decimal amount3;
                if (amounts.Length >= 3 && decimal.TryParse(amounts[2], out amount3))
                {
                    AddCredit3Amount = amounts[2];
                    AddCredit3Text = amount3.ToString("c");
                    AddCredit3Visibility = Visibility.Visible;
                }
                else
                    AddCredit3Visibility = Visibility.Hidden;

                decimal amount4;
                // Entries after the fourth are ignored.
                if (amounts.Length >= 4 && decimal.TryParse(amounts[3], out amount4))
                {
                    AddCredit4Amount = amounts[3];
                    AddCredit4Text = amount4.ToString("c");
                    AddCredit4Visibility = Visibility.Visible;
                }
                else
                    AddCredit4Visibility = Visibility.Hidden;
            }
        }

        public void Cancel()
        {
            // Returns to account management with timeout 10000 and no change to the chosen
            // amounts.
            Messenger.Default.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage<DialogWindowMessage>(
                                new DialogWindowMessage()
                                {
                                    DialogTimeout = new DialogTimeoutMessage() { Timeout = 10000 },
                                    UserControlType = typeof(View.StoredValueManageAccountControl)
                                }, "StoredValueManageAccount"));
        }

        public void AddCredit(string amount)
        {
            // The amount and transaction are set on the container's instance before the message
            // goes out, so the present card screen finds them set when it is shown.
            AddCreditPresentCardViewModel viewmodel = SimpleIoc.Default.GetInstance<AddCreditPresentCardViewModel>();
            // decimal.Parse throws on null or non-numeric text. The AddCreditNAmount values
            // qualify because LoadAmounts only stores entries that parsed under the same current
            // culture.
            viewmodel.SetAmount(decimal.Parse(amount));
            viewmodel.InfoTransaction = InfoTransaction;
            // The present card dialog is requested with no timeout object, unlike Cancel's 10000.
            Messenger.Default.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage<DialogWindowMessage>(
                                new DialogWindowMessage()
                                {
                                    DialogTimeout = null,
                                    UserControlType = typeof(View.AddCreditPresentCardControl)
                                }, "AddCreditSwipeCard"));
        }
        #endregion Private Methods
    }
}
