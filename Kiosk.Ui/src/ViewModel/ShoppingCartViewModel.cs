/*
 * Runs a kiosk shopping-cart screen. When the cart service reports it can check out, the screen
 * shows the cart lines and totals; otherwise it shows a rotating carousel of home-screen
 * advertisements read from the database. The view's Loaded and Unloaded commands hook and unhook
 * the events of the cart service, shopping activity, middleware, timer and messenger, and Loaded
 * must run before Unloaded. Every cart change goes through DisplayProducts, which picks the mode
 * and then either rebuilds CartItems and CalculateTotals or starts the ads. Each dialog is
 * requested by filling a view model from SimpleIoc and sending a DialogWindowMessage notification.
 */
using Kiosk.Database;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Activities;
using Kiosk.Ui.Model;
using Kiosk.Ui.View;
using NLog;
using ShoppingCartService;
using UdpMessageService;
using System.Collections.ObjectModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace Kiosk.Ui.ViewModel
{
    /// <summary>
    /// Holds the cart display state. The services can be swapped at runtime, and the fields below
    /// are shared by the cart and advertisement paths.
    /// </summary>
    public class ShoppingCartViewModel : ViewModelBase
    {
        #region fields

        //The logger for this class
        private readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Backs Totals. CalculateTotals assigns through the property, then reads this field
        /// directly for the row amounts.
        /// </summary>
        private ShoppingCartTotal totals;
        private ObservableCollection<CartItemViewModel> _cartItems;
        /// <summary>
        /// Nullable only in type; CalculateTotals always sets it from the computed total.
        /// </summary>
        private decimal? _grandTotalValue;
        private CartTotal[] _cartTotals;
        private string _welcomeText;
        private string checkoutText;
        private Grid _advertisementContent;
        private Visibility _advertisementVisibility;
        private Visibility _cartVisibility;
        /// <summary>
        /// A star height of 0 collapses the tiered-discount row and a height of 1 shows it.
        /// CalculateTotals picks between the two.
        /// </summary>
        private GridLength tieredDiscountHeight;
        private string tieredDiscountText;
        private string tieredDiscountSaveText;
        private decimal tieredDiscountAmount;

        #region text properties

        /// <summary>
        /// Backing fields for the header labels. GetText fills them with upper-cased translations.
        /// </summary>
        private string _qtyText, _modfyText, _descriptionText, _priceText, _cancelText, _totalText;

        #endregion text

        // The current list of promotions to show on the screen.
        private List<Advertisement> advertisements;

        // The current promotion being shown
        private int CurrentPromoIndex;

        // the timer used to determine when to swap promotions
        private Timer delayTimer;

        // Whether to display promotions on the screen, required because promotions will continue to display
        // until the next timer interval even if the cart is no longer empty
        private bool DisplayPromos;

        // Story board that will change the opacity of control promotions
        private Storyboard story;

        /// <summary>
        /// These services are not readonly because ShoppingCartViewModel_ServicesRestarted replaces
        /// them with the application's new instances. The language and configuration services are
        /// kept for the object's whole life.
        /// </summary>
        private CreditHandler.iCreditHandlerService creditHandlerService;
        private MiddlewareService.iMiddlewareService middlewareService;
        private ShoppingCartService.iShoppingCartService shoppingCartService;
        private readonly LanguageService.iLanguageService languageService;
        private readonly ConfigurationService.iConfigurationService configuration;
        private UdpMessageService.iUdpMessageService udpMessageService;
        private SessionService.iSessionService sessionService;

        /// <summary>
        /// Set only in Loaded. Unloaded dereferences it, so Unloaded must not run before the first
        /// Loaded.
        /// </summary>
        private iShoppingActivity shoppingActivity;

        #endregion fields

        #region constructors

        // Injects the required services for this view model
        public ShoppingCartViewModel(CreditHandler.iCreditHandlerService creditHandlerService, MiddlewareService.iMiddlewareService middlewareService, ShoppingCartService.iShoppingCartService shoppingCartService, LanguageService.iLanguageService languageService, ConfigurationService.iConfigurationService configuration,
                                     UdpMessageService.iUdpMessageService udpMessageService, SessionService.iSessionService sessionService)
        {
            // Keeps the injected services. The event handlers and commands below reach them only
            // through these fields, so a later swap takes effect without rebuilding commands.
            this.creditHandlerService = creditHandlerService;
            this.middlewareService = middlewareService;
            this.shoppingCartService = shoppingCartService;
            this.languageService = languageService;
            this.configuration = configuration;
            this.udpMessageService = udpMessageService;
            this.sessionService = sessionService;

            // Add and Remove receive the displayed CartItemViewModel. SelectProduct instead
            // receives a raw ShoppingCartItem.
            AddProductCommand = new RelayCommand<CartItemViewModel>(AddProduct);
            RemoveProductCommand = new RelayCommand<CartItemViewModel>(RemoveProduct);
            SelectProductCommand = new RelayCommand<ShoppingCartService.ShoppingCartItem>(SelectProduct);
            CancelCommand = new RelayCommand(Cancel);
            CheckoutCommand = new RelayCommand(Checkout);
            // The parameter is an advertisement Id. CreateAdvertisementButton binds it as the
            // button's CommandParameter.
            SelectPromoCommand = new RelayCommand<int>(SelectAdvertisement);
            // The view invokes these two commands on load and unload, and that is where all event
            // subscriptions are made and removed.
            ViewLoadedCommand = new RelayCommand(Loaded);
            ViewUnloadedCommand = new RelayCommand(Unloaded);

            // A one-shot 3000 ms timer. AutoReset is false, so each Elapsed fires once and the
            // timer must be started again. That happens in Story_Completed, in the catch block of
            // CreateAdvertisementButton, or in the empty-list branch of StartNextAdvertisement.
            // System.Timers.Timer raises Elapsed on a thread-pool thread.
            delayTimer = new Timer();
            delayTimer.Interval = 3000;
            delayTimer.AutoReset = false;

            // Created up front so the first DisplayProducts can Clear CartItems, and
            // StartNextAdvertisement can clear the grid's Children, without a null check.
            CartItems = new ObservableCollection<CartItemViewModel>();
            AdvertisementContent = new Grid();

            //Ensures that set will cause notification change
            TieredDiscountHeight = new GridLength(0, GridUnitType.Star);
            TieredDiscountText = string.Empty;
            TieredDiscountSaveText = string.Empty;
            TieredDiscountAmount = 0;

            ((App)Application.Current).ServicesRestarted += ShoppingCartViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void ShoppingCartViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            // Only these five services are replaced. Language and configuration keep the instances
            // given to the constructor.
            this.creditHandlerService = ((App)Application.Current).CreditHandlerService;
            this.middlewareService = ((App)Application.Current).MiddlewareService;
            this.shoppingCartService = ((App)Application.Current).ShoppingCartService;
            this.udpMessageService = ((App)Application.Current).UdpMessageService;
            this.sessionService = ((App)Application.Current).SessionService;
        }

        #region lifecycle functions

        // Sets up the cart when its visible
        private void Loaded()
        {
            //Wire up events
            delayTimer.Elapsed += DelayTimer_Elapsed;
            // This handler fires on whatever thread changes the collection. It marshals to the
            // dispatcher before rebuilding the display.
            shoppingCartService.ShoppingCart.CollectionChanged += ShoppingCart_CollectionChanged;
            shoppingCartService.ShoppingCartCancelled += ShoppingCartService_ShoppingCartCancelled;
            shoppingCartService.ConfirmRemoval += ShoppingCartService_ConfirmRemoval;

            //Need access to this activities events
            shoppingActivity = sessionService.GetActivity<iShoppingActivity>(false);
            // Card read errors turn into a dialog, but only while the cart can check out.
            shoppingActivity.CardReadError += ShoppingActivity_CardReadError;

            // Any advertisement update re-queries the database list. The update does not interrupt
            // the ad that is currently showing.
            middlewareService.AdvertisementUpdate += MiddlewareService_AdvertisementUpdate;

            // Set up text
            GetText();

            // Display the current products
            DisplayProducts();

            //Wire up the language change event
            MessengerInstance.Register<NotificationMessage<ChangeLanguageMessage>>(this, UpdateText);
        }

        /// <summary>
        /// Resolves every label, then recalculates totals so the totals row names and the
        /// tiered-discount text appear in the current language.
        /// </summary>
        private void GetText()
        {
            // The resource key is looked up in application resources first. If the resource is
            // missing, the literal name WELCOME_MESSAGE is passed to the language service as the
            // lookup key instead. CHECKOUT below works the same way.
            string welcomeMessage = Application.Current.Resources["WELCOME_MESSAGE"] != null ? Application.Current.Resources["WELCOME_MESSAGE"].ToString() : "WELCOME_MESSAGE";
            WelcomeText = languageService.GetValueToUpper(welcomeMessage);
            string checkout = Application.Current.Resources["CHECKOUT"] != null ? Application.Current.Resources["CHECKOUT"].ToString() : "CHECKOUT";
            CheckoutText = languageService.GetValueToUpper(checkout);
            // These labels use fixed keys with no resource indirection.
            QTYText = languageService.GetValueToUpper("QTY");
            ModifyText = languageService.GetValueToUpper("MODIFY");
            DescriptionText = languageService.GetValueToUpper("DESCRIPTION");
            PriceText = languageService.GetValueToUpper("PRICE");
            CancelText = languageService.GetValueToUpper("CANCEL");
            TotalText = languageService.GetValueToUpper("TOTAL");
            
            //Calculate the totals in case tiered discount quote changed
            CalculateTotals();
        }

        // Unsubscribes this view model from the event handlers
        private void Unloaded()
        {
            //Unwire events

            //Make sure and stop displaying promos
            DisplayPromos = false;

            //Unsubscribe the timer
            delayTimer.Elapsed -= DelayTimer_Elapsed;

            //Unsubscribe from shopping cart events
            shoppingCartService.ShoppingCart.CollectionChanged -= ShoppingCart_CollectionChanged;
            // Each event hooked in Loaded has a matching unhook here. An unmatched pair would
            // leave this view model receiving events while hidden and double-handling them on the
            // next load.
            shoppingCartService.ShoppingCartCancelled -= ShoppingCartService_ShoppingCartCancelled;
            shoppingCartService.ConfirmRemoval -= ShoppingCartService_ConfirmRemoval;

            //Unsubscribe from shopping activity card read event
            shoppingActivity.CardReadError -= ShoppingActivity_CardReadError;

            //Unsubscribe from promotions
            middlewareService.AdvertisementUpdate -= MiddlewareService_AdvertisementUpdate;

            // Mirrors the registration made in Loaded, so language changes stop refreshing text
            // while the view is unloaded.
            MessengerInstance.Unregister<NotificationMessage<ChangeLanguageMessage>>(this, UpdateText);
        }

        //Upddates the displayed text when language is changed
        private void UpdateText(NotificationMessage<ChangeLanguageMessage> msg)
        {
            // Re-runs the full text lookup, which also rebuilds the totals rows with translated
            // names.
            GetText();
        }

        #endregion lifecycle functions

        #endregion constructors

        #region public properties

        public ICommand AddProductCommand { get; private set; }

        public ICommand RemoveProductCommand { get; private set; }

        public ICommand SelectProductCommand { get; private set; }

        public ICommand CancelCommand { get; private set; }

        public ICommand CheckoutCommand { get; private set; }

        public ICommand SelectPromoCommand { get; private set; }

        public ICommand ViewLoadedCommand { get; private set; }

        public ICommand ViewUnloadedCommand { get; private set; }

        // Property holding the total value, taxes, etc of items in the cart.
        public ShoppingCartTotal Totals
        {
            get { return totals; }
            set { totals = value; RaisePropertyChanged("Totals"); }
        }

        /// <summary>
        /// DisplayProducts replaces this collection wholesale, not just its contents. The change
        /// notification in the setter is what makes bindings pick up the new instance.
        /// </summary>
        public ObservableCollection<CartItemViewModel> CartItems
        {
            get { return _cartItems; }
            set { _cartItems = value; RaisePropertyChanged("CartItems"); }
        }

        /// <summary>
        /// Mirrors the computed grand total, including 0 for an empty cart.
        /// </summary>
        public decimal? GrandTotalValue
        {
            get { return _grandTotalValue; }
            set { _grandTotalValue = value; RaisePropertyChanged("GrandTotalValue"); }
        }

        /// <summary>
        /// The ordered label/amount rows shown under the cart. CalculateTotals builds a new array
        /// on every call.
        /// </summary>
        public CartTotal[] CartTotals
        {
            get { return _cartTotals; }
            set { _cartTotals = value; RaisePropertyChanged("CartTotals"); }
        }

        #region text

        public string WelcomeText
        {
            get { return _welcomeText; }
            set { _welcomeText = value; RaisePropertyChanged("WelcomeText"); }
        }

        public string CheckoutText
        {
            get { return checkoutText; }
            set { checkoutText = value; RaisePropertyChanged("CheckoutText"); }
        }

        #endregion text

        /// <summary>
        /// Host for the carousel. StartNextAdvertisement clears it before CreateAdvertisementButton
        /// adds a single button, so it holds one ad at a time.
        /// </summary>
        public Grid AdvertisementContent
        {
            get { return _advertisementContent; }
            set { _advertisementContent = value; RaisePropertyChanged("AdvertisementContent"); }
        }

        /// <summary>
        /// ShowCart and HideCart always set this and CartVisibility to opposite values.
        /// </summary>
        public Visibility AdvertisementVisibility
        {
            get { return _advertisementVisibility; }
            set { _advertisementVisibility = value; RaisePropertyChanged("AdvertisementVisibility"); }
        }

        public Visibility CartVisibility
        {
            get { return _cartVisibility; }
            set { _cartVisibility = value; RaisePropertyChanged("CartVisibility"); }
        }

        /// <summary>
        /// Bound as a row height. A star value of 0 hides the tiered-discount area without removing
        /// it from the layout.
        /// </summary>
        public GridLength TieredDiscountHeight
        {
            get { return tieredDiscountHeight; }
            set { tieredDiscountHeight = value; RaisePropertyChanged("TieredDiscountHeight"); }
        }

        public string TieredDiscountText
        {
            get { return tieredDiscountText; }
            set { tieredDiscountText = value; RaisePropertyChanged("TieredDiscountText"); }
        }

        public string TieredDiscountSaveText
        {
            get { return tieredDiscountSaveText; }
            set { tieredDiscountSaveText = value; RaisePropertyChanged("TieredDiscountSaveText"); }
        }

        /// <summary>
        /// The savings amount shown when a tiered discount applies, or 0 otherwise.
        /// </summary>
        public decimal TieredDiscountAmount
        {
            get { return tieredDiscountAmount; }
            set { tieredDiscountAmount = value; RaisePropertyChanged("TieredDiscountAmount"); }
        }

        #region static text

        /// <summary>
        /// The header labels below are set only by GetText and raise change notifications so a
        /// language switch updates them in place.
        /// </summary>
        public string QTYText
        {
            get { return _qtyText; }
            set
            {
                _qtyText = value;
                RaisePropertyChanged("QTYText");
            }
        }

        public string ModifyText
        {
            get { return _modfyText; }
            set
            {
                _modfyText = value;
                RaisePropertyChanged("ModifyText");
            }
        }

        public string DescriptionText
        {
            get { return _descriptionText; }
            set
            {
                _descriptionText = value;
                RaisePropertyChanged("DescriptionText");
            }
        }

        public string PriceText
        {
            get { return _priceText; }
            set
            {
                _priceText = value;
                RaisePropertyChanged("PriceText");
            }
        }

        public string CancelText
        {
            get { return _cancelText; }
            set
            {
                _cancelText = value;
                RaisePropertyChanged("CancelText");
            }
        }

        public string TotalText
        {
            get { return _totalText; }
            set
            {
                _totalText = value;
                RaisePropertyChanged("TotalText");
            }
        }

        #endregion static text

        #endregion public properties

        #region advertisement

        // Loads the current home screen promotions
        private void LoadAdvertisements()
        {
            // The context is disposed right after ToList. Include loads each ad's DataFile with
            // the query, so DataFile.Data can still be read later in CreateAdvertisementButton.
            using (EfDbContext context = new EfDbContext())
            {
                // Keeps carousel images flagged for the home screen that are currently live. A
                // null StartDate or EndDate means that side is open. Both bounds are strict, so an
                // ad whose EndDate equals the current moment is excluded.
                advertisements = context.Advertisements
                    .Include("DataFile")
                    .Where(p => p.AdvertisementType == AdvertisementTypes.CarouselImage && p.HomeScreen == true &&
                    (p.StartDate == null || p.StartDate < DateTime.Now) &&
                    (p.EndDate == null || p.EndDate > DateTime.Now))
                    .ToList();
            }
        }

        // Starts the next advertisement and restarts the timer
        private void StartNextAdvertisement()
        {
            // Removes the previous ad button before anything else, so an empty ad list leaves a
            // blank area rather than a stale ad.
            _advertisementContent.Children.Clear();

            //Check if we have advertisements to display
            if (advertisements.Any())
            {
                //Determine which ad to show now
                if (CurrentPromoIndex >= advertisements.Count())
                {
                    CurrentPromoIndex = 0;
                }

                // The post-increment shows the ad at the current index and advances for the next
                // tick. After the wrap above, the index is always in range.
                Advertisement currentAdvertisement = advertisements.ElementAtOrDefault(CurrentPromoIndex++);
                CreateAdvertisementButton(currentAdvertisement);
            }
            else
            {
                //Try to load ads in case one becomes available
                LoadAdvertisements();
                delayTimer.Start();
            }
        }

        // Creates a display an advertisement
        private void CreateAdvertisementButton(Advertisement currentAdvertisement)
        {
            // Any failure while building or animating the ad is logged and the timer is restarted,
            // so one bad image does not stop the rotation.
            try
            {
                //load the image
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                // The bytes are copied into the image's own stream. CopyTo leaves the position at
                // the end, so the Seek back to 0 is needed, or the decoder would find nothing to
                // read.
                bitmap.StreamSource = new MemoryStream();

                using (MemoryStream source = new MemoryStream(currentAdvertisement.DataFile.Data))
                {
                    source.CopyTo(bitmap.StreamSource);
                    bitmap.StreamSource.Seek(0, SeekOrigin.Begin);
                }

                // OnLoad decodes the whole image during EndInit, so the stream is not needed once
                // initialization finishes.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                bitmap.EndInit();
                //allow cross thread ownership
                bitmap.Freeze();

                // FindResource throws when a key is missing, and the catch block below handles
                // that.
                Style buttonStyle = Application.Current.FindResource("MainMenuButton") as Style;
                Style textBlockStyle = Application.Current.FindResource("AdvertisementButtonTextBlock") as Style;

                // The layout is a 3×3 grid with columns in a 1:2:1 ratio and rows in a 4:1:1
                // ratio. The image goes in the tall first row, or across all rows when no title is
                // shown.
                Grid grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(2, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
                grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(4, GridUnitType.Star) });
                grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
                grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });

                //Create the button controls
                Button button = new Button();
                button.Style = buttonStyle;
                // The command binding has only a path, so it resolves SelectPromoCommand against
                // the DataContext the button inherits once placed in the view. The parameter
                // binding uses the ad's Id as a fixed source.
                button.SetBinding(Button.CommandProperty, new Binding { Path = new PropertyPath("SelectPromoCommand") });
                button.SetBinding(Button.CommandParameterProperty, new Binding() { Source = currentAdvertisement.Id });

                Image imageContainer = new Image { Source = bitmap, Stretch = Stretch.Uniform, Margin = new Thickness(10) };

                // Without a title, the button becomes borderless and transparent, and the image
                // spans all three rows and columns.
                if (!currentAdvertisement.ShowTitle)
                {
                    button.Margin = new Thickness(0);
                    button.Background = Brushes.Transparent;
                    button.BorderBrush = Brushes.Transparent;
                    Grid.SetRowSpan(imageContainer, 3);
                    Grid.SetColumn(imageContainer, 0);
                    Grid.SetColumnSpan(imageContainer, 3);
                    grid.Children.Add(imageContainer);
                }
                else
                {
                    // With a title, the image stays in the first row, which is the default, and
                    // spans all three columns.
                    Grid.SetColumn(imageContainer, 0);
                    Grid.SetColumnSpan(imageContainer, 3);
                    grid.Children.Add(imageContainer);

                    TextBlock title = new TextBlock { Style = textBlockStyle, Padding = new Thickness(10) };
                    title.Text = currentAdvertisement.Title;

                    Viewbox titleBox = new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly };
                    titleBox.Child = title;

                    // With a StartDate, row 2 holds the title and row 3 holds a validity line.
                    // Without one, the title spans both lower rows.
                    if (currentAdvertisement.StartDate != null)
                    {
                        Grid.SetColumnSpan(titleBox, 3);
                        Grid.SetRow(titleBox, 1);
                        grid.Children.Add(titleBox);
                        // The title variable is reused for a second text block that carries the
                        // validity dates.
                        title = new TextBlock { Style = textBlockStyle, Padding = new Thickness(10) };

                        if (currentAdvertisement.EndDate != null)
                        {
                            // The translated OFFER_VALID_THROUGH text is used as a format string,
                            // with the start and end short dates as its first and second
                            // arguments.
                            title.Text = string.Format(languageService.GetValueToUpper("OFFER_VALID_THROUGH"), currentAdvertisement.StartDate.Value.ToShortDateString(), currentAdvertisement.EndDate.Value.ToShortDateString());
                        }
                        else
                        {
                            // With only a start date, the translated OFFER_VALID_STARTING text is
                            // followed by a space and the start date.
                            title.Text = languageService.GetValueToUpper("OFFER_VALID_STARTING") + " " + currentAdvertisement.StartDate.Value.ToShortDateString();
                        }

                        // A fresh Viewbox is created because the first one already holds the title
                        // and sits in the grid.
                        titleBox = new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly };
                        titleBox.Child = title;

                        Grid.SetColumnSpan(titleBox, 3);
                        Grid.SetRow(titleBox, 2);
                        grid.Children.Add(titleBox);
                    }
                    else
                    {
                        Grid.SetColumnSpan(titleBox, 3);
                        Grid.SetRowSpan(titleBox, 2);
                        Grid.SetRow(titleBox, 1);
                        grid.Children.Add(titleBox);
                    }
                }

                button.Content = grid;

                //control FadeIn out animation
                story = new Storyboard();

                //Create opacity animation
                TimeSpan duration = TimeSpan.FromMilliseconds(1000);

                //Create opacity animation
                DoubleAnimation fadeIn = new DoubleAnimation()
                {
                    From = 0.0,
                    To = 1.0,
                    Duration = new Duration(duration)
                };

                // Timing trace: fade in from 0 to 1 s, hold, then fade out from 10 to 11 s.
                // Completed fires at about 11 s, and the 3 s timer shows the next ad at about 14
                // s.
                DoubleAnimation fadeOut = new DoubleAnimation()
                {
                    From = 1.0,
                    To = 0.0,
                    Duration = new Duration(duration)
                };

                //Set fade outs to start in ten seconds
                fadeOut.BeginTime = TimeSpan.FromSeconds(10);

                //Add fade in to animation
                Storyboard.SetTarget(fadeIn, button);
                // The storyboard is begun first with only the fade-in. The fade-out is then added
                // and Begin is called again, which restarts the storyboard on the button with both
                // animations from time zero.
                Storyboard.SetTargetProperty(fadeIn, new PropertyPath(Control.OpacityProperty));
                story.Children.Add(fadeIn);

                //Start fading in
                story.Begin(button);

                Storyboard.SetTarget(fadeOut, button);
                Storyboard.SetTargetProperty(fadeOut, new PropertyPath(Control.OpacityProperty));
                story.Children.Add(fadeOut);
                // Hooked so the end of the fade-out restarts the timer that advances the carousel.
                story.Completed += Story_Completed;

                //Start the fading out
                story.Begin(button);

                //Add the ad to the display contents
                AdvertisementContent.Children.Add(button);
            }
            catch (Exception e)
            {
                //log the exception
                logger.Error(e, "An exception was thrown while attempting to load advertisement content");

                //Unwire incase the story also threw an exception
                if (story != null)
                {
                    // Prevents a handler left on a failed storyboard from starting the timer a
                    // second time later.
                    story.Completed -= Story_Completed;
                }

                // Restarts rotation after a failure. This is the only thing that keeps the
                // carousel moving past a bad ad.
                delayTimer.Start();
            }
        }

        // Start the next advertisement after animation is completed
        private void Story_Completed(object sender, EventArgs e)
        {
            // Unhooked on each completion so handlers don't pile up. The next storyboard hooks its
            // own handler.
            story.Completed -= Story_Completed;
            delayTimer.Start();
        }

        // Handles transition between advertisements
        private void DelayTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // When the cart is showing, the tick does nothing and the timer is not restarted.
            // Rotation then stops until DisplayProducts switches back to ads and calls
            // StartNextAdvertisement.
            if (DisplayPromos)
            {
                try
                {
                    // Application.Current can be null, for example during shutdown. In that case
                    // the tick is dropped.
                    if (Application.Current != null)
                    {
                        // Elapsed runs off the UI thread, and StartNextAdvertisement creates and
                        // changes WPF elements, so it must run on the dispatcher.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            StartNextAdvertisement();
                        });
                    }
                }
                catch (Exception ex)
                {
                    //log the exception
                    logger.Error(ex, "An exception was thrown while attempting to display ads");
                }
            }
        }

        // Displays the advertisement details control based on the id from the calling clicked advertisement
        private void SelectAdvertisement(int promoID)
        {
            // The detail view model is fetched from the container and filled before the dialog
            // message is sent. FirstOrDefault leaves Promo null if no loaded ad has that Id.
            AdvertisementDetailsViewModel viewModel = SimpleIoc.Default.GetInstance<AdvertisementDetailsViewModel>();
            viewModel.Promo = advertisements.Where(x => x.Id == promoID).FirstOrDefault();
            DialogWindowMessage message = new DialogWindowMessage()
            {
                UserControlType = typeof(AdvertisementDetailsControl),
                DialogTimeout = new DialogTimeoutMessage()
                {
                    Timeout = 20000,
                    Name = "PromoDetails"
                },
            };

            // Requests the details dialog, which closes after 20000 ms under the timeout name
            // PromoDetails.
            MessengerInstance.Send<NotificationMessage<DialogWindowMessage>>(new NotificationMessage<DialogWindowMessage>(message, "DisplayPromo"));
        }

        // reloads advertisements
        private void MiddlewareService_AdvertisementUpdate(object sender, EventArgs e)
        {
            // The list is replaced on the dispatcher, the same thread where StartNextAdvertisement
            // reads it.
            Application.Current.Dispatcher.Invoke(() =>
            {
                LoadAdvertisements();
            });
        }

        #endregion advertisement

        #region event handling

        //Cancel when requested by the cart
        private void ShoppingCartService_ShoppingCartCancelled(object sender, string e)
        {
            // A cancellation raised by the cart service takes the same path as the Cancel button:
            // snapshot, cancelled-sale message and emptying the cart.
            Cancel();
        }

        //display a remove confirmation dialog
        private void ShoppingCartService_ConfirmRemoval(object sender, ShoppingCartItem item)
        {
            // The dialog gets a new item holding only product, quantity and barcode, rather than
            // the instance passed in by the service.
            RemoveProductConfirmationViewModel viewModel = SimpleIoc.Default.GetInstance<RemoveProductConfirmationViewModel>();
            viewModel.SelectedProduct = new ShoppingCartItem()
            {
                Product = item.Product,
                Quantity = item.Quantity,
                ScannedBarcode = item.ScannedBarcode
            };

            DialogWindowMessage message = new DialogWindowMessage()
            {
                UserControlType = typeof(RemoveProductConfirmationControl),
            };

            // Only the dialog is shown here. The removal itself is left to that dialog's view
            // model.
            MessengerInstance.Send<NotificationMessage<DialogWindowMessage>>(new NotificationMessage<DialogWindowMessage>(message, "DisplayRemoveConfirm"));
        }

        // handles an update to the cart by refreshing the display
        private void ShoppingCart_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // DisplayProducts rewrites bound collections and controls, so it is run synchronously
            // on the UI thread whichever thread changed the cart.
            Application.Current.Dispatcher.Invoke(() =>
            {
                DisplayProducts();
            }
            );
        }

        #endregion event handling

        #region cart management

        // Increments the cart product count by 1, adding if doesn't exist in cart
        private void AddProduct(CartItemViewModel item)
        {
            // Refreshes right away after adding.
            shoppingCartService.AddItem(item.Product, item.ScannedBarcode);
            DisplayProducts();
        }

        // Decreases the cart product count by 1, removing if 0
        private void RemoveProduct(CartItemViewModel item)
        {
            // Unlike AddProduct, no DisplayProducts call follows. The display changes only when a
            // subscribed cart event fires.
            shoppingCartService.RemoveItem(item.Product, true);
        }

        /// <summary>
        /// Rebuilds the screen from the cart service. If the cart can check out, the cart is shown
        /// and promos are turned off. Otherwise promos are turned on, the ads are reloaded and the
        /// first one starts at once, without waiting for the timer.
        /// </summary>
        public void DisplayProducts()
        {
            // Cleared first, so in ad mode CartItems stays empty and a later CalculateTotals
            // produces the single zero TOTAL row.
            CartItems.Clear();

            //Determines whether to show the shopping cart or the ads
            if (shoppingCartService.CanCheckout())
            {
                DisplayPromos = false;
                ShowCart();

                // A fresh collection is filled from the service's cart, then replaced below by a
                // sorted copy. Each assignment raises CartItems change notification.
                CartItems = new ObservableCollection<CartItemViewModel>();

                foreach (ShoppingCartItem product in shoppingCartService.GetShoppingCart())
                {
                    CartItems.Add(new CartItemViewModel(product));
                }

                // Lines are ordered by product name, so items named Soda and Apple are displayed
                // as Apple, then Soda.
                CartItems = new ObservableCollection<CartItemViewModel>(CartItems.OrderBy(x => x.Product.Name));

                CalculateTotals();
            }
            else
            {
                DisplayPromos = true;
                HideCart();

                //Trigger immediate ad load
                LoadAdvertisements();
                StartNextAdvertisement();
            }
        }

        /// <summary>
        /// Calculates the total values of the cart, including taxes and deposits
        /// </summary>
        private void CalculateTotals()
        {
            // Totals are computed from the displayed CartItems, not from the service, so they
            // always match what is on screen.
            List<CartTotal> totalsList = new List<CartTotal>();
            List<ShoppingCartItem> cartItems = CartItems.Select(x => new ShoppingCartItem { Product = x.Product, Quantity = x.Quantity, ScannedBarcode = x.ScannedBarcode }).ToList();
            Totals = cartItems.GetShoppingCartTotal(configuration);

            // The discount row and texts appear only for a positive tiered discount. Otherwise all
            // four values are reset to hidden or empty.
            if (Totals.TieredDiscount > 0)
            {
                TieredDiscountHeight = new GridLength(1, GridUnitType.Star);
                // The translated message is a format string that receives the credit handler's
                // stored-value name.
                TieredDiscountText = string.Format(languageService.GetValueToUpper("TIERED_DISCOUNT_MESSAGE"), creditHandlerService.GetStoredValueName());
                TieredDiscountSaveText = languageService.GetValueToUpper("TIERED_DISCOUNT_SAVE_MESSAGE");
                TieredDiscountAmount = Totals.TieredDiscount;
            }
            else
            {
                TieredDiscountHeight = new GridLength(0, GridUnitType.Star);
                TieredDiscountText = string.Empty;
                TieredDiscountSaveText = string.Empty;
                TieredDiscountAmount = 0;
            }

            if (CartItems.Any())
            {
                // Row order is SUBTOTAL, then FEE and DISCOUNT if positive, then TAX always, then
                // DEPOSIT if positive, then TOTAL. For example, a cart with no fees, a 1.00
                // discount and a 0.10 deposit gives SUBTOTAL, DISCOUNT, TAX, DEPOSIT, TOTAL. A
                // null translation falls back to the key itself.
                totalsList.Add(new CartTotal() { Name = languageService.GetValueToUpper("SUBTOTAL") ?? "SUBTOTAL", Amount = totals.TotalProducts });

                if (totals.TotalFees > 0)
                    totalsList.Add(new CartTotal() { Name = languageService.GetValueToUpper("FEE") ?? "FEE", Amount = totals.TotalFees });
                if (totals.TotalDiscounts > 0)
                    totalsList.Add(new CartTotal() { Name = languageService.GetValueToUpper("DISCOUNT") ?? "DISCOUNT", Amount = totals.TotalDiscounts });

                totalsList.Add(new CartTotal() { Name = languageService.GetValueToUpper("TAX") ?? "TAX", Amount = totals.TotalTaxes });

                if (totals.TotalDeposits > 0)
                    totalsList.Add(new CartTotal() { Name = languageService.GetValueToUpper("DEPOSIT") ?? "DEPOSIT", Amount = totals.TotalDeposits });

                totalsList.Add(new CartTotal() { Name = languageService.GetValueToUpper("TOTAL") ?? "TOTAL", Amount = totals.Total });
            }
            else
            {
                // An empty cart shows a single TOTAL row fixed at 0.00.
                totalsList.Add(new CartTotal() { Name = languageService.GetValueToUpper("TOTAL") ?? "TOTAL", Amount = 0.00m });
            }

            // The totals field holds the same object just assigned through Totals.
            GrandTotalValue = totals.Total;
            CartTotals = totalsList.ToArray();
        }

        //Shows cart items
        private void ShowCart()
        {
            // The cart and ad areas are never both visible. This shows the cart.
            CartVisibility = Visibility.Visible;
            AdvertisementVisibility = Visibility.Collapsed;
        }

        //Hides cart items
        private void HideCart()
        {
            // Hides the cart and shows the advertisement area.
            CartVisibility = Visibility.Collapsed;
            AdvertisementVisibility = Visibility.Visible;
        }

        //Displays more information about a product in the shopping cart
        private void SelectProduct(ShoppingCartItem item)
        {
            // The item is wrapped in a new CartItemViewModel for the product info dialog.
            ProductInfoViewModel viewModel = SimpleIoc.Default.GetInstance<ProductInfoViewModel>();
            viewModel.SelectedProduct = new CartItemViewModel(item);

            DialogWindowMessage message = new DialogWindowMessage()
            {
                UserControlType = typeof(ProductInfoControl),
            };
            MessengerInstance.Send<NotificationMessage<DialogWindowMessage>>(new NotificationMessage<DialogWindowMessage>(message, "ProductInfo"));
        }

        //Displays an error to the user if the card isn't able to be read by the shopping activity
        private void ShoppingActivity_CardReadError(object sender, DeviceService.Devices.CardReadErrorTypes e)
        {
            // The error is ignored unless the cart can check out.
            if (shoppingCartService.CanCheckout())
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The error enum's name is used as the translation key. If the lookup returns
                    // null, fixed text is shown instead.
                    DialogMessageViewModel viewModel = SimpleIoc.Default.GetInstance<DialogMessageViewModel>();
                    viewModel.DialogMessage = languageService.GetValueToUpper(e.ToString()) ?? "Unknown Card Read Error";
                    // Tells the dialog which control to return to when it closes.
                    viewModel.ReturnType = typeof(CheckoutControl);

                    DialogWindowMessage message = new DialogWindowMessage()
                    {
                        UserControlType = typeof(DialogMessageControl),
                        DialogTimeout = new DialogTimeoutMessage()
                        {
                            Timeout = 3000
                        }
                    };

                    // The error dialog closes on its own after 3000 ms.
                    MessengerInstance.Send<NotificationMessage<DialogWindowMessage>>(new NotificationMessage<DialogWindowMessage>(message, "CardReadError"));
                });
            }
        }

        #endregion cart management

        #region command handlers

        // Displays the checkout dialog
        private void Checkout()
        {
            // Only requests the checkout dialog. Payment handling is not part of this view model.
            DialogWindowMessage message = new DialogWindowMessage()
            {
                UserControlType = typeof(CheckoutControl)
            };

            MessengerInstance.Send<NotificationMessage<DialogWindowMessage>>(new NotificationMessage<DialogWindowMessage>(message, "Checkout"));
        }

        // Displays the snapshot dialog to cancel all products
        private void Cancel()
        {
            //Inform subscibers that the shopping screen snapshot should be taken now
            ShoppingCartCancelledMessage cancelledMessage = new ShoppingCartCancelledMessage();
            // The snapshot request goes out before anything changes, so subscribers capture the
            // screen while the cart is still shown. The required order is: snapshot, build the
            // sale, send the UDP message, show the dialog, empty the cart, refresh. Emptying
            // earlier would produce an empty sale.
            MessengerInstance.Send<NotificationMessage<ShoppingCartCancelledMessage>>(new NotificationMessage<ShoppingCartCancelledMessage>(cancelledMessage, "TakeSnapShot"));
            ShowSnapshotViewModel viewModel = SimpleIoc.Default.GetInstance<ShowSnapshotViewModel>();

            //Create the cancelled sale
            ShoppingCartTotal totals = shoppingCartService.GetShoppingCart().GetShoppingCartTotal(configuration);
            // Built from the service's cart, not the displayed items. The local totals variable
            // hides the field of the same name.
            Sale cancelledSale = new Sale()
            {
                SaleItems = shoppingCartService.GetShoppingCart().ToSaleItems(),
                GrandTotal = totals.Total,
                TransactionDate = DateTime.Now
            };

            // The snapshot dialog's view model receives the sale before the dialog is requested.
            viewModel.CancelledSale = cancelledSale;
            SendCancelledSaleMessage(cancelledSale);

            DialogWindowMessage message = new DialogWindowMessage()
            {
                UserControlType = typeof(ShowSnapshotControl),
                DialogTimeout = new DialogTimeoutMessage()
                {
                    Name = "DisplaySnapShot",
                    Timeout = 7000
                }
            };

            // The snapshot dialog closes after 7000 ms under the timeout name DisplaySnapShot.
            MessengerInstance.Send<NotificationMessage<DialogWindowMessage>>(new NotificationMessage<DialogWindowMessage>(message, "TakeSnapshot"));

            //Empty the cart
            shoppingCartService.EmptyCart();

            // Refreshes the screen to show the now-empty cart.
            DisplayProducts();
        }

        //sends a udp cancellation message
        private void SendCancelledSaleMessage(Sale sale)
        {
            // Converts the sale into a single cancelled SaleData record stamped with the current
            // time.
            SaleData cancelledSale = new SaleData();

            cancelledSale.Canceled = true;
            cancelledSale.Processed = DateTime.Now;
            cancelledSale.Products = new List<ProductData>();

            foreach (SaleItem product in sale.SaleItems)
            {
                // One ProductData per sale item. The price is formatted as currency in the current
                // culture, so 2.5 becomes "$2.50" under en-US.
                cancelledSale.Products.Add(new ProductData()
                {
                    Count = product.Quantity,
                    Name = product.ProductName,
                    Price = product.Price.ToString("c"),
                });
            }

            // The record is sent as a one-element list through the UDP service.
            udpMessageService.SendMessage(new List<SaleData>() { cancelledSale });
        }

        #endregion command handlers
    }
}
