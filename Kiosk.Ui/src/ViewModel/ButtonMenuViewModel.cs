/*
 * Drives the kiosk's menu button bar: which of the product search, my account and card
 * registration buttons show, how wide their star-sized slots are, their localized captions, and a
 * menu bar advertisement image read from the local database. The constructor sets layout defaults,
 * which are then adjusted from configuration and the credit handler client each time the view
 * loads. Loading subscribes to the middleware's AdvertisementUpdate event and to language change
 * messages, and unloading removes both, so the two commands must run in pairs. When the
 * application restarts its services, a handler swaps in the new middleware and credit handler
 * instances.
 */
using CreditHandler;
using Kiosk.Database;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Model;
using Kiosk.Ui.View;
using LanguageService;
using MiddlewareService;
using NLog;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ConfigurationService;
using Kiosk.Configuration;

namespace Kiosk.Ui.ViewModel
{
    public class ButtonMenuViewModel : ViewModelBase
    {
        private ImageSource _adImage;
        private Visibility myAccountVisibility;
        private Visibility _newAccountVisability;
        private GridLength _newAccountGridLength;
        private string _newAccountText;
        private Visibility _productSearchVisability;
        private GridLength _productSearchGridLength;
        private string _productSearchText;
        private string _myAccountText;
        private iLanguageService languageService;
        private iMiddlewareService middlewareService;
        private iCreditHandlerService creditHandlerService;
        private iConfigurationService configurationService;

        private NLog.Logger logger = LogManager.GetCurrentClassLogger();

        public ICommand ProductSearchCommand { get; private set; }
        public ICommand MyAccountCommand { get; private set; }
        public ICommand NewAccountCommand { get; private set; }
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }

        public ImageSource AdImage
        {
            get { return _adImage; }
            set
            {
                _adImage = value;
                RaisePropertyChanged("AdImage");
            }
        }

        public Visibility MyAccountVisibility
        {
            get { return myAccountVisibility; }
            set
            {
                myAccountVisibility = value;
                RaisePropertyChanged("MyAccountVisibility");
            }
        }

        public Visibility NewAccountVisability
        {
            get { return _newAccountVisability; }
            set
            {
                _newAccountVisability = value;
                RaisePropertyChanged("NewAccountVisability");
            }
        }

        public GridLength NewAccountGridLength
        {
            get { return _newAccountGridLength; }
            set
            {
                _newAccountGridLength = value;
                RaisePropertyChanged("NewAccountGridLength");
            }
        }

        public string NewAccountText
        {
            get { return _newAccountText; }
            set
            {
                _newAccountText = value;
                RaisePropertyChanged("NewAccountText");
            }
        }

        public Visibility ProductSearchVisability
        {
            get { return _productSearchVisability; }
            set
            {
                _productSearchVisability = value;
                RaisePropertyChanged("ProductSearchVisability");
            }
        }

        public GridLength ProductSearchGridLength
        {
            get { return _productSearchGridLength; }
            set
            {
                _productSearchGridLength = value;
                RaisePropertyChanged("ProductSearchGridLength");
            }
        }

        public string ProductSearchText
        {
            get { return _productSearchText; }
            set
            {
                _productSearchText = value;
                RaisePropertyChanged("ProductSearchText");
            }
        }

        public string MyAccountText
        {
            get { return _myAccountText; }
            set
            {
                _myAccountText = value;
                RaisePropertyChanged("MyAccountText");
            }
        }

        public ButtonMenuViewModel(iMiddlewareService middlewareService,
                                   iLanguageService languageService,
                                   iCreditHandlerService creditHandlerService,
                                   iConfigurationService configurationService)
        {
            this.middlewareService = middlewareService;
            this.creditHandlerService = creditHandlerService;
            this.languageService = languageService;
            this.configurationService = configurationService;

            ProductSearchCommand = new RelayCommand(ProductSearch);
            MyAccountCommand = new RelayCommand(MyAccount);
            NewAccountCommand = new RelayCommand(NewAccount);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);
            
            // Starting layout before any load: my account and product search are shown, product
            // search takes one star share, and the registration button is collapsed with a zero
            // star share so it takes no width.
            MyAccountVisibility = Visibility.Visible;
            ProductSearchVisability = Visibility.Visible;

            NewAccountVisability = Visibility.Collapsed;
            NewAccountGridLength = new GridLength(0, GridUnitType.Star);

            ProductSearchGridLength = new GridLength(1, GridUnitType.Star);

            // Any {0} in the localized caption becomes a line break; this caption is built only
            // here, not in GetText.
            NewAccountText = string.Format(this.languageService.GetValueToUpper("REGISTER_LOYALTY_CARD"), Environment.NewLine);

            ((App)Application.Current).ServicesRestarted += ButtonMenuViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void ButtonMenuViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            this.middlewareService = ((App)Application.Current).MiddlewareService;
            this.creditHandlerService = ((App)Application.Current).CreditHandlerService;
        }

        private void ViewLoaded()
        {
            // Hidden rather than Collapsed, so the button's space in the layout stays reserved.
            if (!creditHandlerService.Client.HasAccountManagement())
            {
                MyAccountVisibility = Visibility.Hidden;
            }

            // The registration button is considered only for the USATMoneris client with a
            // magnetic stripe reader configured; the defaults (USAT, None) rule it out when either
            // setting is missing. If the condition fails, the button keeps its current state,
            // which on a first load is the collapsed state from the constructor.
            if (configurationService.GetValue(SettingNames.CREDITHANDLER_CLIENT, creditHandlerClientTypes.USAT) == creditHandlerClientTypes.USATMoneris &&
                configurationService.GetValue(SettingNames.DEVICES_MAGNETICSTRIPEREADER, magneticStripeReaderTypes.None) != magneticStripeReaderTypes.None)
            {
                // Registration defaults to enabled when the setting is missing; disabling it
                // collapses the button and gives its slot zero width.
                bool enableCardRegistrationButton = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_CARDREGISTRATIONSENABLED, true);

                NewAccountVisability = enableCardRegistrationButton ? Visibility.Visible : Visibility.Collapsed;

                NewAccountGridLength = enableCardRegistrationButton ? new GridLength(1, GridUnitType.Star) : new GridLength(0, GridUnitType.Star);
            }

            // Product search defaults to enabled; when it is disabled, its slot shrinks to zero
            // width as well as being collapsed.
            if (configurationService.GetValue(SettingNames.PRODUCTSEARCHENABLED, true))
            {
                ProductSearchVisability = Visibility.Visible;
                ProductSearchGridLength = new GridLength(1, GridUnitType.Star);
            }
            else
            {
                ProductSearchVisability = Visibility.Collapsed;
                ProductSearchGridLength = new GridLength(0, GridUnitType.Star);
            }

            // Attached on every load and removed in ViewUnloaded; a load without a matching unload
            // would attach the handler twice and reload the image twice per update.
            this.middlewareService.AdvertisementUpdate += MiddlewareService_AdvertisementUpdate;

            // The image and captions are refreshed on each load, so changes made while the view
            // was away show up.
            LoadAdImage();
            GetText();

            // Re-reads the captions whenever a language change message arrives while the view is
            // loaded.
            MessengerInstance.Register<NotificationMessage<ChangeLanguageMessage>>(this, UpdateText);
        }

        private void GetText()
        {
            ProductSearchText = languageService.GetValueToUpper("PRODUCT_SEARCH");
            MyAccountText = languageService.GetValueToUpper("MY_ACCOUNT");

        }

        /// <summary>
        /// Undoes ViewLoaded's subscriptions, so the menu stops reacting to ad updates and language
        /// changes while unloaded.
        /// </summary>
        private void ViewUnloaded()
        {
            myAccountVisibility = Visibility.Visible;

            this.middlewareService.AdvertisementUpdate -= MiddlewareService_AdvertisementUpdate;

            MessengerInstance.Unregister<NotificationMessage<ChangeLanguageMessage>>(this, UpdateText);
        }

        private void UpdateText(NotificationMessage<ChangeLanguageMessage> msg)
        {
            GetText();
        }

        private void MiddlewareService_AdvertisementUpdate(object sender, EventArgs e)
        {
            // Dispatcher.Invoke runs LoadAdImage on the UI thread and blocks the thread that
            // raised the event until it finishes, so the image and the AdImage change notification
            // are produced on the UI thread.
            Application.Current.Dispatcher.Invoke(() => { LoadAdImage(); });
        }

        /// <summary>
        /// Shows the first menu bar advertisement that is active now, or clears AdImage when there
        /// is none; any exception is logged and leaves the current image in place.
        /// </summary>
        private void LoadAdImage()
        {
            try
            {
                using (EfDbContext db = new EfDbContext())
                {
                    // An ad is active when its StartDate is null or already past and its EndDate
                    // is null or still ahead, both compared with the local clock. Include loads
                    // the image bytes in the same query. With no ordering, which of several active
                    // ads comes first is left to the database.
                    Advertisement ad = db.Advertisements.Include("DataFile").Where(p => p.AdvertisementType == AdvertisementTypes.MenuBarImage && ((p.StartDate == null || p.StartDate < DateTime.Now) && (p.EndDate == null || p.EndDate > DateTime.Now))).FirstOrDefault();

                    if (ad != null)
                    {
                        var image = new BitmapImage();

                        image.BeginInit();
                        // The bytes are copied into a separate MemoryStream that the image keeps,
                        // so disposing the source stream below does not affect it.
                        image.StreamSource = new MemoryStream();
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                        using (var stream = new MemoryStream(ad.DataFile.Data))
                        {
                            stream.CopyTo(image.StreamSource);
                            // CopyTo leaves the position at the end; rewinding lets the decoder
                            // read from the first byte.
                            image.StreamSource.Seek(0, SeekOrigin.Begin);
                        }
                        // With OnLoad caching, the whole image is decoded at EndInit; Freeze then
                        // makes it read-only and usable from any thread.
                        image.EndInit();
                        image.Freeze();

                        AdImage = image;
                    }
                    else
                    {
                        AdImage = null;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "There was an exception thrown while attempting to load the advertisement image from the local DB");
            }
        }
        /// <summary>
        /// Sends a dialog request naming the control to show; MyAccount below works the same way
        /// with the account control.
        /// </summary>
        private void ProductSearch()
        {
            MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage
            {
                UserControlType = typeof(ProductSearchControl)
            }, "ProductSearch"
            ));
        }

        private void MyAccount()
        {
            MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage
            {
                UserControlType = typeof(StoredValueManageUserInputControl)
            }, "StoredValueManageUserInput"
            ));
        }

        private void NewAccount()
        {
            // Autofill defaults to on, which starts registration with the card swipe control; when
            // it is off, registration starts with the card info control. Both requests use the
            // SVCRegistrationStart notification.
            if(configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_CARDREGISTRATIONAUTOFILL,true))
            {
                MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage
                {
                    UserControlType = typeof(SVCSwipeCardControl)
                }, "SVCRegistrationStart"
                ));
            }
            else
            {
                MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage
                {
                    UserControlType = typeof(SVCCardInfoControl)
                }, "SVCRegistrationStart"
                ));
            }
        }
    }
}
