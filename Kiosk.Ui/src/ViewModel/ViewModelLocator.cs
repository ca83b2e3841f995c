/*********************************************************************
*    ViewModelLocator.cs
*    ViewModel Locator provides access to all viewmodels, used in xaml to locate the ViewModel to the View
********************************************************************/
using DeviceService;
using FingerprintService;
using GalaSoft.MvvmLight.Ioc;
using Kiosk.Ui.ViewModel;
using System.Windows;
using TemperatureMonitorService;
using MiddlewareService;
using CreditHandler;
using ConfigurationService;
using LanguageService;
using SessionService;
using USATCardManager;
using ShoppingCartService;
using UCBMonitorService;
using UdpMessageService;

namespace Kiosk.Ui.ViewModel
{
    /// <summary>
    /// This class contains static references to all the viewmodels in the
    /// application and provides an entry point for the bindings.
    /// </summary>
    public class ViewModelLocator
    {
        // subscribe services needed to view models
        public static iSessionService SessionService { get; set; }
        /// <summary>
        /// Every static service property here is shared by all ViewModelLocator instances and by
        /// the factory lambdas in the constructor. Each stays null until SubscribeServices copies
        /// it from the running App. A lambda reads the property's current value only when SimpleIoc
        /// first builds that view model, not when the lambda is registered.
        /// </summary>
        public static iDeviceService DeviceService { get; set; }
        /// <summary>
        /// The same CreditHandlerService object goes to every view model that takes one. The
        /// checkout, add-credit, stored-value, fingerprint-registration, operator and admin view
        /// models therefore all work against one shared instance.
        /// </summary>
        public static iCreditHandlerService CreditHandlerService { get; set; }
        /// <summary>
        /// Among the registrations below, FingerprintService is passed only to
        /// StoredValueManageAccountViewModel. The view models named after fingerprints do not
        /// receive it.
        /// </summary>
        public static iFingerprintService FingerprintService { get; set; }
        /// <summary>
        /// In the constructor's registrations, TempMonitorService reaches only
        /// OperatorMenuViewModel.
        /// </summary>
        public static iTemperatureMonitorService TempMonitorService { get; set; }
        /// <summary>
        /// MiddlewareService goes to the menu, hot-button, cart, weather, banner, search,
        /// receipt-email, operator, screen-saver and admin view models. They all receive this one
        /// shared reference.
        /// </summary>
        public static iMiddlewareService MiddlewareService { get; set; }
        /// <summary>
        /// Filled from App.ConfigurationService, so this property's name does not match the App
        /// member it mirrors; search for both names when tracing configuration use.
        /// </summary>
        public static iConfigurationService KioskConfiguration { get; set; }
        /// <summary>
        /// Filled from App.LanguageService. Most registered view models take it; the exceptions are
        /// the parameterless ones and a few such as CameraViewModel, HotButtonViewModel,
        /// AdBannerViewModel and SVCRegistrationViewModel.
        /// </summary>
        public static iLanguageService KioskLanguage { get; set; }
        /// <summary>
        /// Filled from App.USATCardManager, which has no Service suffix. Only
        /// SVCConfirmationViewModel and SVCRegistrationViewModel receive it.
        /// </summary>
        public static iUSATCardManagerService USATCardManagerService { get; set; }
        /// <summary>
        /// ShoppingCartService goes to the main, cart, product-info, remove-product, checkout and
        /// cash-checkout view models. Each receives the same object reference, so they all read and
        /// change one cart service.
        /// </summary>
        public static iShoppingCartService ShoppingCartService { get; set; }
        /// <summary>
        /// Copied from App.UCBMonitorService by SubscribeServices, in the same way as the other
        /// service properties.
        /// </summary>
        public static iUCBMonitorService UCBMonitorService { get; set; }
        /// <summary>
        /// Copied from App.UdpMessageService. ShoppingCartViewModel is the one registration that
        /// receives it.
        /// </summary>
        public static iUdpMessageService UdpMessageService { get; set; }
   
        /// <summary>
        /// Initializes a new instance of the ViewModelLocator class.
        /// </summary>
        public ViewModelLocator()
        {
            // subscribe for needed services
            SubscribeServices(); 

            // register each need viewmodel and inject needed services
            SimpleIoc.Default.Register<MainViewModel>(() => new MainViewModel(SessionService, DeviceService, CreditHandlerService, ShoppingCartService, KioskConfiguration, KioskLanguage));
            // Register only stores the factory. SimpleIoc runs it the first time GetInstance asks
            // for that type and caches the result. So view model constructors run lazily, in the
            // order views first read the getters, not in this listing order. MainMenuViewModel
            // takes no services, so building it does not depend on SubscribeServices having set
            // anything.
            SimpleIoc.Default.Register<MainMenuViewModel>(() => new MainMenuViewModel());              
            // Arguments must follow each constructor's parameter order. Here it is middleware,
            // language, credit, configuration, and the order differs from one view model to the
            // next, so check the constructor itself when adding or moving a dependency.
            SimpleIoc.Default.Register<ButtonMenuViewModel>(() => new ButtonMenuViewModel(MiddlewareService, KioskLanguage, CreditHandlerService, KioskConfiguration));
            // CameraViewModel needs only the device and configuration services. It can be resolved
            // without the session, credit or language services being set.
            SimpleIoc.Default.Register<CameraViewModel>(() => new CameraViewModel(DeviceService, KioskConfiguration));
            // HotButtonViewModel takes session and middleware, while HorizontalHotButtonViewModel
            // near the end also takes device and credit services. Changing one registration does
            // not affect the other.
            SimpleIoc.Default.Register<HotButtonViewModel>(() => new HotButtonViewModel(SessionService, MiddlewareService));
            // ShoppingCartViewModel has the longest dependency list here, seven services. All
            // seven are the same shared objects the other screens receive, not copies made for the
            // cart.
            SimpleIoc.Default.Register<ShoppingCartViewModel>(() => new ShoppingCartViewModel(CreditHandlerService, MiddlewareService, ShoppingCartService, KioskLanguage, KioskConfiguration, UdpMessageService, SessionService));
            // A factory that captures only KioskLanguage, like this one, still reads the static
            // property at first resolution. If SubscribeServices left it null, the constructor
            // receives null.
            SimpleIoc.Default.Register<WelcomeMessageViewModel>(() => new WelcomeMessageViewModel(KioskLanguage));
            SimpleIoc.Default.Register<AdvertisementDetailsViewModel>(() => new AdvertisementDetailsViewModel(KioskLanguage));
            // TimeAndWeatherViewModel and ScreenSaverViewModel are registered with the same three
            // services in the same order: middleware, language, configuration.
            SimpleIoc.Default.Register<TimeAndWeatherViewModel>(() => new TimeAndWeatherViewModel(MiddlewareService, KioskLanguage, KioskConfiguration));
            SimpleIoc.Default.Register<AdBannerViewModel>(() => new AdBannerViewModel(MiddlewareService));
            // ProductInfoViewModel and RemoveProductConfirmationViewModel both receive the
            // ShoppingCartService and KioskLanguage pair. They act on the same cart service object
            // that ShoppingCartViewModel holds.
            SimpleIoc.Default.Register<ProductInfoViewModel>(() => new ProductInfoViewModel(ShoppingCartService, KioskLanguage));
            // ProductSearchViewModel gets SessionService first. It shares that session object with
            // nearly every transaction view model registered below.
            SimpleIoc.Default.Register<ProductSearchViewModel>(() => new ProductSearchViewModel(SessionService, MiddlewareService, KioskLanguage));
            SimpleIoc.Default.Register<RemoveProductConfirmationViewModel>(() => new RemoveProductConfirmationViewModel(ShoppingCartService, KioskLanguage));
            SimpleIoc.Default.Register<DialogMessageViewModel>(() => new DialogMessageViewModel(KioskLanguage));
            // The stored-value manage flow is split into input, processing, failure and account
            // view models. Each is registered once, so returning to any of them reuses the
            // instance built on first visit, with whatever state that instance kept.
            SimpleIoc.Default.Register<StoredValueManageUserInputViewModel>(() => new StoredValueManageUserInputViewModel(SessionService, DeviceService, CreditHandlerService, KioskLanguage));
            SimpleIoc.Default.Register<StoredValueManageProcessingViewModel>(() => new StoredValueManageProcessingViewModel(SessionService, CreditHandlerService, KioskLanguage));
            SimpleIoc.Default.Register<StoredValueManageFailViewModel>(() => new StoredValueManageFailViewModel(KioskLanguage));
            // StoredValueManageAccountViewModel is given five services, FingerprintService among
            // them. That makes it the one path from these registrations to the fingerprint
            // service.
            SimpleIoc.Default.Register<StoredValueManageAccountViewModel>(() => new StoredValueManageAccountViewModel(SessionService, DeviceService, CreditHandlerService, FingerprintService, KioskLanguage));
            SimpleIoc.Default.Register<StoredValueAddCashViewModel>(() => new StoredValueAddCashViewModel(SessionService, CreditHandlerService, KioskLanguage));
            // StoredValueAddCreditViewModel takes no SessionService, only language and
            // configuration. Every neighbouring add-credit and add-cash view model does take the
            // session.
            SimpleIoc.Default.Register<StoredValueAddCreditViewModel>(() => new StoredValueAddCreditViewModel(KioskLanguage, KioskConfiguration));
            // Every add-credit step, from card presentation through processing, failure and
            // success, receives the same SessionService object.
            SimpleIoc.Default.Register<AddCreditPresentCardViewModel>(() => new AddCreditPresentCardViewModel(SessionService, CreditHandlerService, KioskConfiguration, KioskLanguage));
            SimpleIoc.Default.Register<AddCreditProcessingViewModel>(() => new AddCreditProcessingViewModel(SessionService, CreditHandlerService, KioskLanguage, KioskConfiguration));
            // AddCashProcessingViewModel gets only session and language. The matching
            // AddCreditProcessingViewModel above also gets credit and configuration services.
            SimpleIoc.Default.Register<AddCashProcessingViewModel>(() => new AddCashProcessingViewModel(SessionService, KioskLanguage));
            SimpleIoc.Default.Register<AddCreditFailureViewModel>(() => new AddCreditFailureViewModel(SessionService, KioskLanguage));
            SimpleIoc.Default.Register<AddCashFailureViewModel>(() => new AddCashFailureViewModel(SessionService, KioskLanguage));
            SimpleIoc.Default.Register<AddCreditSuccessViewModel>(() => new AddCreditSuccessViewModel(SessionService, KioskLanguage, KioskConfiguration));
            SimpleIoc.Default.Register<RedeemPromoCodeViewModel>(() => new RedeemPromoCodeViewModel(SessionService, KioskLanguage));
            // RedeemPromoCodeProcessingViewModel is the only promo-code view model given
            // CreditHandlerService. The entry and success steps take session and language, and the
            // failure step takes language alone.
            SimpleIoc.Default.Register<RedeemPromoCodeProcessingViewModel>(() => new RedeemPromoCodeProcessingViewModel(SessionService, CreditHandlerService, KioskLanguage));
            SimpleIoc.Default.Register<RedeemPromoCodeSuccessViewModel>(() => new RedeemPromoCodeSuccessViewModel(SessionService, KioskLanguage));
            SimpleIoc.Default.Register<RedeemPromoCodeFailureViewModel>(() => new RedeemPromoCodeFailureViewModel(KioskLanguage));
            // CheckoutViewModel combines session, credit, cart, language and configuration. It is
            // the checkout step that sees both the cart and the credit handler.
            SimpleIoc.Default.Register<CheckoutViewModel>(() => new CheckoutViewModel(SessionService, CreditHandlerService, ShoppingCartService, KioskLanguage, KioskConfiguration));
            // The stored-value and credit checkout processing view models take the same four
            // services in the same order: session, credit, language, configuration.
            SimpleIoc.Default.Register<CheckoutProcessingStoredValueViewModel>(() => new CheckoutProcessingStoredValueViewModel(SessionService, CreditHandlerService, KioskLanguage, KioskConfiguration));
            SimpleIoc.Default.Register<CheckoutProcessingCreditViewModel>(() => new CheckoutProcessingCreditViewModel(SessionService, CreditHandlerService, KioskLanguage, KioskConfiguration));
            SimpleIoc.Default.Register<CheckoutFailureViewModel>(() => new CheckoutFailureViewModel(SessionService, KioskLanguage));
            // CheckoutFailureInsufficientFundsViewModel also receives CreditHandlerService, which
            // the plain CheckoutFailureViewModel on the line above does not.
            SimpleIoc.Default.Register<CheckoutFailureInsufficientFundsViewModel>(() => new CheckoutFailureInsufficientFundsViewModel(SessionService, CreditHandlerService, KioskLanguage));
            SimpleIoc.Default.Register<CheckoutSuccessViewModel>(() => new CheckoutSuccessViewModel(SessionService, CreditHandlerService, KioskLanguage, KioskConfiguration));
            // ReceiptDisplayViewModel and ReceiptSMSViewModel take language and configuration but
            // in opposite orders. Match each constructor rather than copying one line to the
            // other.
            SimpleIoc.Default.Register<ReceiptDisplayViewModel>(() => new ReceiptDisplayViewModel(KioskLanguage, KioskConfiguration));
            // ReceiptEmailViewModel is the only receipt view model given MiddlewareService and
            // SessionService. The SMS and validation view models get language and, for SMS,
            // configuration only.
            SimpleIoc.Default.Register<ReceiptEmailViewModel>(() => new ReceiptEmailViewModel(MiddlewareService, SessionService, KioskConfiguration, KioskLanguage));
            SimpleIoc.Default.Register<ReceiptEmailValidationFailedViewModel>(() => new ReceiptEmailValidationFailedViewModel(KioskLanguage));
            SimpleIoc.Default.Register<ReceiptEmailSentSuccessfullyViewModel>(() => new ReceiptEmailSentSuccessfullyViewModel(KioskLanguage));
            SimpleIoc.Default.Register<ReceiptSMSViewModel>(() => new ReceiptSMSViewModel(KioskConfiguration, KioskLanguage));
            SimpleIoc.Default.Register<ReceiptSMSValidationFailedViewModel>(() => new ReceiptSMSValidationFailedViewModel(KioskLanguage));
            SimpleIoc.Default.Register<ReceiptSMSSentSuccessfullyViewModel>(() => new ReceiptSMSSentSuccessfullyViewModel(KioskLanguage));
            // CashCheckoutViewModel gets ShoppingCartService but no CreditHandlerService, unlike
            // CheckoutViewModel.
            SimpleIoc.Default.Register<CashCheckoutViewModel>(() => new CashCheckoutViewModel(SessionService, ShoppingCartService, KioskLanguage, KioskConfiguration));
            // FingerprintRegistrationViewModel takes the device and credit services as well as
            // session and language. Its processing step on the next line takes only session and
            // language.
            SimpleIoc.Default.Register<FingerprintRegistrationViewModel>(() => new FingerprintRegistrationViewModel(SessionService, DeviceService, CreditHandlerService, KioskLanguage));
            SimpleIoc.Default.Register<FingerprintRegistrationProcessingViewModel>(() => new FingerprintRegistrationProcessingViewModel(SessionService, KioskLanguage));
            SimpleIoc.Default.Register<ManualBarcodeViewModel>(() => new ManualBarcodeViewModel(SessionService, DeviceService, KioskLanguage));
            // OperatorMenuViewModel gathers device, temperature, middleware and credit services
            // with configuration and language, six in all. It is the only registration given
            // TempMonitorService.
            SimpleIoc.Default.Register<OperatorMenuViewModel>(() => new OperatorMenuViewModel(DeviceService, TempMonitorService, MiddlewareService, CreditHandlerService, KioskConfiguration, KioskLanguage));
            SimpleIoc.Default.Register<RestartingServicesViewModel>(() => new RestartingServicesViewModel(KioskLanguage));
            SimpleIoc.Default.Register<ShowSnapshotViewModel>(() => new ShowSnapshotViewModel(SessionService, KioskLanguage, KioskConfiguration));
            SimpleIoc.Default.Register<ScreenSaverViewModel>(() => new ScreenSaverViewModel(MiddlewareService, KioskLanguage, KioskConfiguration));
            SimpleIoc.Default.Register<AdminLogOutViewModel>(() => new AdminLogOutViewModel(KioskLanguage));
            // AdminLogInViewModel receives configuration as well as language, whereas
            // AdminLogOutViewModel receives language only.
            SimpleIoc.Default.Register<AdminLogInViewModel>(() => new AdminLogInViewModel(KioskLanguage, KioskConfiguration));
            SimpleIoc.Default.Register<AdminMainMenuViewModel>(() => new AdminMainMenuViewModel(DeviceService, CreditHandlerService, KioskLanguage));
            SimpleIoc.Default.Register<AdminConfigInfoViewModel>(() => new AdminConfigInfoViewModel(KioskLanguage));
            SimpleIoc.Default.Register<AdminChangesNotSavedViewModel>(() => new AdminChangesNotSavedViewModel(KioskLanguage));
            // AdminConfigurationViewModel receives the same KioskConfiguration reference that
            // every other view model holds, not a separate object built for the admin screens.
            SimpleIoc.Default.Register<AdminConfigurationViewModel>(() => new AdminConfigurationViewModel(SessionService, DeviceService, MiddlewareService, KioskLanguage, KioskConfiguration));
            SimpleIoc.Default.Register<AdminDeviceTestsViewModel>(() => new AdminDeviceTestsViewModel(DeviceService, SessionService, KioskLanguage, KioskConfiguration));
            // AdminSendTestsReportViewModel pairs middleware with the device service.
            // AdminDeviceTestsViewModel above pairs the device service with session instead.
            SimpleIoc.Default.Register<AdminSendTestsReportViewModel>(() => new AdminSendTestsReportViewModel(MiddlewareService, DeviceService, KioskLanguage, KioskConfiguration));
            SimpleIoc.Default.Register<RestartConfirmationViewModel>(() => new RestartConfirmationViewModel(KioskLanguage));
            // SVCSwipeCardViewModel takes DeviceService before SessionService, the reverse of most
            // registrations; the order follows its constructor.
            SimpleIoc.Default.Register<SVCSwipeCardViewModel>(() => new SVCSwipeCardViewModel( DeviceService, SessionService, KioskLanguage));
            SimpleIoc.Default.Register<SVCCardInfoViewModel>(() => new SVCCardInfoViewModel(SessionService, KioskLanguage, KioskConfiguration));
            SimpleIoc.Default.Register<SVCUserInfoViewModel>(() => new SVCUserInfoViewModel(SessionService, KioskLanguage));
            // SVCConfirmationViewModel is one of the two registrations given
            // USATCardManagerService. The other is SVCRegistrationViewModel at the end of the
            // list.
            SimpleIoc.Default.Register<SVCConfirmationViewModel>(() => new SVCConfirmationViewModel(SessionService, USATCardManagerService, KioskLanguage));
            // FingerprintIdentityViewModel and FingerprintScanViewModel each take SessionService
            // alone.
            SimpleIoc.Default.Register<FingerprintIdentityViewModel>(() => new FingerprintIdentityViewModel(SessionService));
            SimpleIoc.Default.Register<FingerprintScanViewModel>(() => new FingerprintScanViewModel(SessionService));
            // FingerprintScanInvalidViewModel and InvalidBarcodeViewModel take no services, so
            // their factories read none of the static properties.
            SimpleIoc.Default.Register<FingerprintScanInvalidViewModel>(() => new FingerprintScanInvalidViewModel());
            SimpleIoc.Default.Register<InvalidBarcodeViewModel>(() => new InvalidBarcodeViewModel());
            SimpleIoc.Default.Register<HorizontalHotButtonViewModel>(() => new HorizontalHotButtonViewModel(SessionService, DeviceService, CreditHandlerService, MiddlewareService));
            // LegacyMainMenuViewModel, like MainMenuViewModel, is built with no arguments.
            SimpleIoc.Default.Register<LegacyMainMenuViewModel>(() => new LegacyMainMenuViewModel());
            // SVCRegistrationViewModel is one of the few registrations without KioskLanguage. Its
            // arguments run credit, device, session, card manager.
            SimpleIoc.Default.Register<SVCRegistrationViewModel>(() => new SVCRegistrationViewModel(CreditHandlerService, DeviceService, SessionService, USATCardManagerService));

        }

        /// <summary>
        /// Gets the Main property.
        /// </summary>
        public MainViewModel Main
        {
            // The property has a getter only, so XAML can read Main but cannot replace the view
            // model through the locator.
            get
            {
                // The getter asks SimpleIoc for the default instance of its type. The first call
                // runs the factory registered in the constructor, and later calls return that same
                // cached object, so every binding to Main shares one MainViewModel.
                return SimpleIoc.Default.GetInstance<MainViewModel>();
            }
        }

        /// <summary>
        /// Gets the ShoppingCart property.
        /// </summary>
        public ShoppingCartViewModel ShoppingCart
        {
            get
            {
                // Because the instance is cached, a view bound to ShoppingCart gets the same view
                // model each time it is shown, keeping whatever state that object holds.
                return SimpleIoc.Default.GetInstance<ShoppingCartViewModel>();
            }
        }

        /// <summary>
        /// Gets the MainMenu property.
        /// </summary>
        public MainMenuViewModel MainMenu
        {
            get
            {
                // These getters are instance members, so they can only be reached through a
                // constructed locator, whose constructor has already registered every type they
                // ask for.
                return SimpleIoc.Default.GetInstance<MainMenuViewModel>();
            }
        }

        /// <summary>
        /// Gets the ButtonMenu property.
        /// </summary>
        public ButtonMenuViewModel ButtonMenu
        {
            get
            {
                // The first read of ButtonMenu builds ButtonMenuViewModel with the static services
                // as they stand at that moment. Later changes to those properties do not reach the
                // cached instance.
                return SimpleIoc.Default.GetInstance<ButtonMenuViewModel>();
            }
        }

        /// <summary>
        /// Gets the Camera property.
        /// </summary>
        public CameraViewModel Camera
        {
            get
            {
                // XAML bindings find these getters by name at run time, so renaming a property
                // such as Camera breaks the bindings that use it without a compile error.
                return SimpleIoc.Default.GetInstance<CameraViewModel>();
            }
        }

        /// <summary>
        /// Gets the HotButton property.
        /// </summary>
        public HotButtonViewModel HotButton
        {
            get
            {
                return SimpleIoc.Default.GetInstance<HotButtonViewModel>();
            }
        }

        /// <summary>
        /// Gets the WelcomeMessage property.
        /// </summary>
        public WelcomeMessageViewModel WelcomeMessage
        {
            get
            {
                return SimpleIoc.Default.GetInstance<WelcomeMessageViewModel>();
            }
        }

        /// <summary>
        /// Gets the AdvertisementDetails property.
        /// </summary>
        public AdvertisementDetailsViewModel AdvertisementDetails
        {
            get
            {
                return SimpleIoc.Default.GetInstance<AdvertisementDetailsViewModel>();
            }
        }

        /// <summary>
        /// Gets the TimeAndWeather property.
        /// </summary>
        public TimeAndWeatherViewModel TimeAndWeather
        {
            get
            {
                return SimpleIoc.Default.GetInstance<TimeAndWeatherViewModel>();
            }
        }

        /// <summary>
        /// Gets the AdBanner property.
        /// </summary>
        public AdBannerViewModel AdBanner
        {
            get
            {
                return SimpleIoc.Default.GetInstance<AdBannerViewModel>();
            }
        }

        /// <summary>
        /// Gets the DialogMessage property.
        /// </summary>
        public DialogMessageViewModel DialogMessage
        {
            get
            {
                // DialogMessageViewModel is a single object for the whole application, so every
                // view bound to DialogMessage shows and changes the same instance.
                return SimpleIoc.Default.GetInstance<DialogMessageViewModel>();
            }
        }

        /// <summary>
        /// Gets the ProductInfo property.
        /// </summary>
        public ProductInfoViewModel ProductInfo
        {
            get
            {
                return SimpleIoc.Default.GetInstance<ProductInfoViewModel>();
            }
        }

        /// <summary>
        /// Gets the ProductSearch property.
        /// </summary>
        public ProductSearchViewModel ProductSearch
        {
            get
            {
                return SimpleIoc.Default.GetInstance<ProductSearchViewModel>();
            }
        }

        /// <summary>
        /// Gets the RemoveProductConfirmation property.
        /// </summary>
        public RemoveProductConfirmationViewModel RemoveProductConfirmation
        {
            get
            {
                return SimpleIoc.Default.GetInstance<RemoveProductConfirmationViewModel>();
            }
        }

        /// <summary>
        /// Gets the StoredValueManageUserInput property.
        /// </summary>
        public StoredValueManageUserInputViewModel StoredValueManageUserInput
        {
            get
            {
                return SimpleIoc.Default.GetInstance<StoredValueManageUserInputViewModel>();
            }
        }

        /// <summary>
        /// Gets the StoredValueManageProcessing property.
        /// </summary>
        public StoredValueManageProcessingViewModel StoredValueManageProcessing
        {
            get
            {
                return SimpleIoc.Default.GetInstance<StoredValueManageProcessingViewModel>();
            }
        }

        /// <summary>
        /// Gets the StoredValueManageFail property.
        /// </summary>
        public StoredValueManageFailViewModel StoredValueManageFail
        {
            get
            {
                return SimpleIoc.Default.GetInstance<StoredValueManageFailViewModel>();
            }
        }

        /// <summary>
        /// Gets the StoredValueManageAccount property.
        /// </summary>
        public StoredValueManageAccountViewModel StoredValueManageAccount
        {
            get
            {
                // The first read here is the moment FingerprintService is handed to a view model,
                // because StoredValueManageAccountViewModel is its only consumer.
                return SimpleIoc.Default.GetInstance<StoredValueManageAccountViewModel>();
            }
        }

        /// <summary>
        /// Gets the StoredValueAddCash property.
        /// </summary>
        public StoredValueAddCashViewModel StoredValueAddCash
        {
            get
            {
                return SimpleIoc.Default.GetInstance<StoredValueAddCashViewModel>();
            }
        }

        /// <summary>
        /// Gets the StoredValueAddCredit property.
        /// </summary>
        public StoredValueAddCreditViewModel StoredValueAddCredit
        {
            get
            {
                return SimpleIoc.Default.GetInstance<StoredValueAddCreditViewModel>();
            }
        }
        /// <summary>
        /// Gets the AddCreditPresentCard property.
        /// </summary>
        public AddCreditPresentCardViewModel AddCreditPresentCard
        {
            get
            {
                return SimpleIoc.Default.GetInstance<AddCreditPresentCardViewModel>();
            }
        }
        /// <summary>
        /// Gets the AddCashProcessing property.
        /// </summary>
        public AddCashProcessingViewModel AddCashProcessing
        {
            get
            {
                return SimpleIoc.Default.GetInstance<AddCashProcessingViewModel>();
            }
        }

        /// <summary>
        /// Gets the AddCreditProcessing property.
        /// </summary>
        public AddCreditProcessingViewModel AddCreditProcessing
        {
            get
            {
                return SimpleIoc.Default.GetInstance<AddCreditProcessingViewModel>();
            }
        }



        /// <summary>
        /// Gets the AddCreditFailure property.
        /// </summary>
        public AddCreditFailureViewModel AddCreditFailure
        {
            get
            {
                return SimpleIoc.Default.GetInstance<AddCreditFailureViewModel>();
            }
        }

        /// <summary>
        /// Gets the AddCashFailure property.
        /// </summary>
        public AddCashFailureViewModel AddCashFailure
        {
            get
            {
                return SimpleIoc.Default.GetInstance<AddCashFailureViewModel>();
            }
        }

        /// <summary>
        /// Gets the AddCreditSuccess property.
        /// </summary>
        public AddCreditSuccessViewModel AddCreditSuccess
        {
            get
            {
                return SimpleIoc.Default.GetInstance<AddCreditSuccessViewModel>();
            }
        }

        /// <summary>
        /// Gets the RedeemPromoCodeFailure property.
        /// </summary>
        public RedeemPromoCodeFailureViewModel RedeemPromoCodeFailure
        {
            get
            {
                return SimpleIoc.Default.GetInstance<RedeemPromoCodeFailureViewModel>();
            }
        }

        /// <summary>
        /// Gets the RedeemPromoCode property.
        /// </summary>
        public RedeemPromoCodeViewModel RedeemPromoCode
        {
            get
            {
                return SimpleIoc.Default.GetInstance<RedeemPromoCodeViewModel>();
            }
        }

        /// <summary>
        /// Gets the RedeemPromoCodeProcessing property.
        /// </summary>
        public RedeemPromoCodeProcessingViewModel RedeemPromoCodeProcessing
        {
            get
            {
                return SimpleIoc.Default.GetInstance<RedeemPromoCodeProcessingViewModel>();
            }
        }

        /// <summary>
        /// Gets the RedeemPromoCodeSuccess property.
        /// </summary>
        public RedeemPromoCodeSuccessViewModel RedeemPromoCodeSuccess
        {
            get
            {
                return SimpleIoc.Default.GetInstance<RedeemPromoCodeSuccessViewModel>();
            }
        }

        

        /// <summary>
        /// Gets the Checkout property.
        /// </summary>
        public CheckoutViewModel Checkout
        {
            get
            {
                // CheckoutViewModel comes from the same container as ShoppingCartViewModel, and
                // both hold the one shared ShoppingCartService.
                return SimpleIoc.Default.GetInstance<CheckoutViewModel>();
            }
        }

        /// <summary>
        /// Gets the CheckoutProcessingStoredValue property.
        /// </summary>
        public CheckoutProcessingStoredValueViewModel CheckoutProcessingStoredValue
        {
            get
            {
                return SimpleIoc.Default.GetInstance<CheckoutProcessingStoredValueViewModel>();
            }
        }

        /// <summary>
        /// Gets the CheckoutProcessingCredit property.
        /// </summary>
        public CheckoutProcessingCreditViewModel CheckoutProcessingCredit
        {
            get
            {
                return SimpleIoc.Default.GetInstance<CheckoutProcessingCreditViewModel>();
            }
        }

        /// <summary>
        /// Gets the CheckoutFailure property.
        /// </summary>
        public CheckoutFailureViewModel CheckoutFailure
        {
            get
            {
                return SimpleIoc.Default.GetInstance<CheckoutFailureViewModel>();
            }
        }

        /// <summary>
        /// Gets the CheckoutFailureInsufficientFunds property.
        /// </summary>
        public CheckoutFailureInsufficientFundsViewModel CheckoutFailureInsufficientFunds
        {
            get
            {
                return SimpleIoc.Default.GetInstance<CheckoutFailureInsufficientFundsViewModel>();
            }
        }

        /// <summary>
        /// Gets the CheckoutSuccess property.
        /// </summary>
        public CheckoutSuccessViewModel CheckoutSuccess
        {
            get
            {
                return SimpleIoc.Default.GetInstance<CheckoutSuccessViewModel>();
            }
        }

        /// <summary>
        /// Gets the CashCheckout property.
        /// </summary>
        public CashCheckoutViewModel CashCheckout
        {
            get
            {
                return SimpleIoc.Default.GetInstance<CashCheckoutViewModel>();
            }
        }

        /// <summary>
        /// Gets the ReceiptDisplay property.
        /// </summary>
        public ReceiptDisplayViewModel ReceiptDisplay
        {
            get
            {
                return SimpleIoc.Default.GetInstance<ReceiptDisplayViewModel>();
            }
        }

        /// <summary>
        /// Gets the ReceiptEmail property.
        /// </summary>
        public ReceiptEmailViewModel ReceiptEmail
        {
            get
            {
                return SimpleIoc.Default.GetInstance<ReceiptEmailViewModel>();
            }
        }

        /// <summary>
        /// Gets the ReceiptEmailValidationFailed property.
        /// </summary>
        public ReceiptEmailValidationFailedViewModel ReceiptEmailValidationFailed
        {
            get
            {
                return SimpleIoc.Default.GetInstance<ReceiptEmailValidationFailedViewModel>();
            }
        }

        /// <summary>
        /// Gets the ReceiptEmailSentSuccessfully property.
        /// </summary>
        public ReceiptEmailSentSuccessfullyViewModel ReceiptEmailSentSuccessfully
        {
            get
            {
                return SimpleIoc.Default.GetInstance<ReceiptEmailSentSuccessfullyViewModel>();
            }
        }

        /// <summary>
        /// Gets the ReceiptSMS property.
        /// </summary>
        public ReceiptSMSViewModel ReceiptSMS
        {
            get
            {
                return SimpleIoc.Default.GetInstance<ReceiptSMSViewModel>();
            }
        }

        /// <summary>
        /// Gets the ReceiptSMSValidationFailed property.
        /// </summary>
        public ReceiptSMSValidationFailedViewModel ReceiptSMSValidationFailed
        {
            get
            {
                return SimpleIoc.Default.GetInstance<ReceiptSMSValidationFailedViewModel>();
            }
        }

        /// <summary>
        /// Gets the ReceiptSMSSentSuccessfully property.
        /// </summary>
        public ReceiptSMSSentSuccessfullyViewModel ReceiptSMSSentSuccessfully
        {
            get
            {
                return SimpleIoc.Default.GetInstance<ReceiptSMSSentSuccessfullyViewModel>();
            }
        }

        /// <summary>
        /// Gets the FingerprintRegistration property.
        /// </summary>
        public FingerprintRegistrationViewModel FingerprintRegistration
        {
            get
            {
                return SimpleIoc.Default.GetInstance<FingerprintRegistrationViewModel>();
            }
        }

        /// <summary>
        /// Gets the FingerprintRegistrationProcessing property.
        /// </summary>
        public FingerprintRegistrationProcessingViewModel FingerprintRegistrationProcessing
        {
            get
            {
                return SimpleIoc.Default.GetInstance<FingerprintRegistrationProcessingViewModel>();
            }
        }

        /// <summary>
        /// Gets the ManualBarcode property.
        /// </summary>
        public ManualBarcodeViewModel ManualBarcode
        {
            get
            {
                return SimpleIoc.Default.GetInstance<ManualBarcodeViewModel>();
            }
        }

        /// <summary>
        /// Gets the OperatorMenu property.
        /// </summary>
        public OperatorMenuViewModel OperatorMenu
        {
            get
            {
                // Reading OperatorMenu is the first point at which TempMonitorService is passed on
                // to any view model.
                return SimpleIoc.Default.GetInstance<OperatorMenuViewModel>();
            }
        }

        /// <summary>
        /// Gets the RestartingServices property.
        /// </summary>
        public RestartingServicesViewModel RestartingServices
        {
            get
            {
                return SimpleIoc.Default.GetInstance<RestartingServicesViewModel>();
            }
        }

        /// <summary>
        /// Gets the ShowSnapshot property.
        /// </summary>
        public ShowSnapshotViewModel ShowSnapshot
        {
            get
            {
                return SimpleIoc.Default.GetInstance<ShowSnapshotViewModel>();
            }
        }

        /// <summary>
        /// Gets the ScreenSaver property.
        /// </summary>
        public ScreenSaverViewModel ScreenSaver
        {
            get
            {
                return SimpleIoc.Default.GetInstance<ScreenSaverViewModel>();
            }
        }

        /// <summary>
        /// Gets the AdminLogOut property.
        /// </summary>
        public AdminLogOutViewModel AdminLogOut
        {
            get
            {
                return SimpleIoc.Default.GetInstance<AdminLogOutViewModel>();
            }
        }

        /// <summary>
        /// Gets the AdminLogIn property.
        /// </summary>
        public AdminLogInViewModel AdminLogIn
        {
            get
            {
                return SimpleIoc.Default.GetInstance<AdminLogInViewModel>();
            }
        }

        /// <summary>
        /// Gets the AdminMainMenu property.
        /// </summary>
        public AdminMainMenuViewModel AdminMainMenu
        {
            get
            {
                return SimpleIoc.Default.GetInstance<AdminMainMenuViewModel>();
            }
        }

        /// <summary>
        /// Gets the AdminConfigInfo property.
        /// </summary>
        public AdminConfigInfoViewModel AdminConfigInfo
        {
            get
            {
                return SimpleIoc.Default.GetInstance<AdminConfigInfoViewModel>();
            }
        }

        /// <summary>
        /// Gets the AdminChangesNotSaved property.
        /// </summary>
        public AdminChangesNotSavedViewModel AdminChangesNotSaved
        {
            get
            {
                return SimpleIoc.Default.GetInstance<AdminChangesNotSavedViewModel>();
            }
        }

        /// <summary>
        /// Gets the AdminConfiguration property.
        /// </summary>
        public AdminConfigurationViewModel AdminConfiguration
        {
            get
            {
                // The admin configuration view model returned here is created once and reused for
                // every visit to that screen.
                return SimpleIoc.Default.GetInstance<AdminConfigurationViewModel>();
            }
        }

        /// <summary>
        /// Gets the AdminDeviceTests property.
        /// </summary>
        public AdminDeviceTestsViewModel AdminDeviceTests
        {
            get
            {
                return SimpleIoc.Default.GetInstance<AdminDeviceTestsViewModel>();
            }
        }

        /// <summary>
        /// Gets the AdminSendTestsReport property.
        /// </summary>
        public AdminSendTestsReportViewModel AdminSendTestsReport
        {
            get
            {
                return SimpleIoc.Default.GetInstance<AdminSendTestsReportViewModel>();
            }
        }

        /// <summary>
        /// Gets the RestartConfirmation property.
        /// </summary>
        public RestartConfirmationViewModel RestartConfirmation
        {
            get
            {
                return SimpleIoc.Default.GetInstance<RestartConfirmationViewModel>();
            }
        }

        /// <summary>
        /// Gets the SVCSwipeCard property.
        /// </summary>
        public SVCSwipeCardViewModel SVCSwipeCard
        {
            get
            {
                return SimpleIoc.Default.GetInstance<SVCSwipeCardViewModel>();
            }
        }

        /// <summary>
        /// Gets the SVCCardInfo property.
        /// </summary>
        public SVCCardInfoViewModel SVCCardInfo
        {
            get
            {
                return SimpleIoc.Default.GetInstance<SVCCardInfoViewModel>();
            }
        }

        /// <summary>
        /// Gets the SVCUserInfo property.
        /// </summary>
        public SVCUserInfoViewModel SVCUserInfo
        {
            get
            {
                return SimpleIoc.Default.GetInstance<SVCUserInfoViewModel>();
            }
        }

        /// <summary>
        /// Gets the SVCConfirmation property.
        /// </summary>
        public SVCConfirmationViewModel SVCConfirmation
        {
            get
            {
                return SimpleIoc.Default.GetInstance<SVCConfirmationViewModel>();
            }
        }

        /// <summary>
        /// Gets the FingerprintIdentity property.
        /// </summary>
        public FingerprintIdentityViewModel FingerprintIdentity
        {
            get
            {
                return SimpleIoc.Default.GetInstance<FingerprintIdentityViewModel>();
            }
        }

        /// <summary>
        /// Gets the FingerprintScan property.
        /// </summary>
        public FingerprintScanViewModel FingerprintScan
        {
            get
            {
                return SimpleIoc.Default.GetInstance<FingerprintScanViewModel>();
            }
        }

        /// <summary>
        /// Gets the FingerprintScanInvalid property.
        /// </summary>
        public FingerprintScanInvalidViewModel FingerprintScanInvalid
        {
            get
            {
                return SimpleIoc.Default.GetInstance<FingerprintScanInvalidViewModel>();
            }
        }

        /// <summary>
        /// Gets the InvalidBarcode property.
        /// </summary>
        public InvalidBarcodeViewModel InvalidBarcode
        {
            get
            {
                return SimpleIoc.Default.GetInstance<InvalidBarcodeViewModel>();
            }
        }

        /// <summary>
        /// Gets the HorizontalHotButton property.
        /// </summary>
        public HorizontalHotButtonViewModel HorizontalHotButton
        {
            get
            {
                return SimpleIoc.Default.GetInstance<HorizontalHotButtonViewModel>();
            }
        }

        /// <summary>
        /// Gets the LegacyMainMenu property.
        /// </summary>
        public LegacyMainMenuViewModel LegacyMainMenu
        {
            get
            {
                return SimpleIoc.Default.GetInstance<LegacyMainMenuViewModel>();
            }
        }

        /// <summary>
        /// Gets the SVCRegistration property.
        /// </summary>
        public SVCRegistrationViewModel SVCRegistration
        {
            get
            {
                // Each getter returns the view model for its own type, so adding a screen means a
                // Register call in the constructor and a matching getter here.
                return SimpleIoc.Default.GetInstance<SVCRegistrationViewModel>();
            }
        }

        /// <summary>
        /// Copies each service from the running App into the static properties. The cast throws
        /// InvalidCastException if Application.Current is some other Application type, and a null
        /// Application.Current makes the reads throw NullReferenceException. Calling this again
        /// refreshes the statics, but view models already resolved keep the references they were
        /// built with.
        /// </summary>
        public static void SubscribeServices()
        {
            // Whatever App.SessionService holds now, null included, is what the factories later
            // pass on. The App must therefore set its services before the locator is constructed
            // for view models to receive them.
            SessionService = ((App)Application.Current).SessionService;
            // The App itself is not kept; only its service references are copied, so replacing a
            // service on the App later does not reach these properties until this method runs
            // again.
            DeviceService = ((App)Application.Current).DeviceService;
            CreditHandlerService = ((App)Application.Current).CreditHandlerService;
            FingerprintService = ((App)Application.Current).FingerprintService;
            TempMonitorService = ((App)Application.Current).TempMonitorService;
            MiddlewareService = ((App)Application.Current).MiddlewareService;
            // The App's ConfigurationService lands in KioskConfiguration, and the next line maps
            // LanguageService to KioskLanguage, so the locator's names differ from the App's.
            KioskConfiguration = ((App)Application.Current).ConfigurationService;
            KioskLanguage = ((App)Application.Current).LanguageService;
            // The App member is USATCardManager without a Service suffix, stored here as
            // USATCardManagerService.
            USATCardManagerService = ((App)Application.Current).USATCardManager;
            ShoppingCartService = ((App)Application.Current).ShoppingCartService;
            UCBMonitorService = ((App)Application.Current).UCBMonitorService;
            // The order of these assignments does not matter, because nothing reads the properties
            // until a view model is first resolved.
            UdpMessageService = ((App)Application.Current).UdpMessageService;
        }


    }
}
