/*
 * Shows up to six product shortcut buttons on a kiosk screen, and adds a product to the shopping
 * activity when one is pressed. Each slot has four bound properties: the product, its visibility,
 * an image and a grid column position. DrawHotButtons reads every product whose HotButton text is
 * non-empty and parses that text as JSON button settings. It keeps the six lowest SortOrder values
 * and fills the slots in that order. It runs when the view loads, and again whenever the
 * middleware service raises ProductUpdate, which is hooked only between the load and unload
 * commands.
 */
using Kiosk.Database;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Kiosk.Ui.Activities;
using MiddlewareService;
using Newtonsoft.Json;
using SessionService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Image = System.Windows.Controls.Image;

namespace Kiosk.Ui.ViewModel
{
	/// <summary>
	/// Slot numbers 0 to 5 are rank after sorting by SortOrder, not screen order; the ColPos
	/// properties map each rank to a grid column.
	/// </summary>
	public class HotButtonViewModel : ViewModelBase
    {
        #region Properties
        #region Commands
        /// <summary>
        /// The pressed product arrives as the command parameter and is passed straight to
        /// SelectProduct.
        /// </summary>
        public ICommand SelectProductCommand { get; private set; }
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }
        #endregion

        #region Products
        Kiosk.Database.Product _product0;
        /// <summary>
        /// Product for the lowest SortOrder. During a draw its Name may be overwritten with the
        /// button's ShortName.
        /// </summary>
        public Kiosk.Database.Product Product0
        {
            get { return _product0; }
            set
            {
                _product0 = value;
                RaisePropertyChanged("Product0");
            }
        }

        Visibility product0Visibility;
        /// <summary>
        /// Set to Collapsed at the start of every draw, and to Visible only when this slot receives
        /// a button. Slots beyond the button count stay hidden, while their product and image keep
        /// whatever the previous draw set.
        /// </summary>
        public Visibility Product0Visibility
        {
            get { return product0Visibility; }
            set
            {
                product0Visibility = value;
                RaisePropertyChanged("Product0Visibility");
            }
        }

        Image _product0Image;
        /// <summary>
        /// Built by HotButtonExtension.GetGlypiconImage from the parsed button settings, not from
        /// the product row.
        /// </summary>
        public Image Product0Image
        {
            get { return _product0Image; }
            set
            {
                _product0Image = value;
                RaisePropertyChanged("Product0Image");
            }
        }

        int _product0ColPos;
        /// <summary>
        /// Grid column for slot 0, assigned at the end of each draw depending on whether the button
        /// count is even or odd.
        /// </summary>
        public int Product0ColPos
        {
            get { return _product0ColPos; }
            set
            {
                _product0ColPos = value;
                RaisePropertyChanged("Product0ColPos");
            }
        }

        Kiosk.Database.Product _product1;
        /// <summary>
        /// Slots 1 to 5 follow the same pattern as slot 0, each holding the next rank.
        /// </summary>
        public Kiosk.Database.Product Product1
        {
            get { return _product1; }
            set
            {
                _product1 = value;
                RaisePropertyChanged("Product1");
            }
        }

        Visibility product1Visibility;
        public Visibility Product1Visibility
        {
            get { return product1Visibility; }
            set
            {
                product1Visibility = value;
                RaisePropertyChanged("Product1Visibility");
            }
        }

        Image _product1Image;
        public Image Product1Image
        {
            get { return _product1Image; }
            set
            {
                _product1Image = value;
                RaisePropertyChanged("Product1Image");
            }
        }

        int _product1ColPos;
        public int Product1ColPos
        {
            get { return _product1ColPos; }
            set
            {
                _product1ColPos = value;
                RaisePropertyChanged("Product1ColPos");
            }
        }

        Kiosk.Database.Product _product2;
        public Kiosk.Database.Product Product2
        {
            get { return _product2; }
            set
            {
                _product2 = value;
                RaisePropertyChanged("Product2");
            }
        }

        Visibility product2Visibility;
        public Visibility Product2Visibility
        {
            get { return product2Visibility; }
            set
            {
                product2Visibility = value;
                RaisePropertyChanged("Product2Visibility");
            }
        }

        Image _product2Image;
        public Image Product2Image
        {
            get { return _product2Image; }
            set
            {
                _product2Image = value;
                RaisePropertyChanged("Product2Image");
            }
        }

        int _product2ColPos;
        public int Product2ColPos
        {
            get { return _product2ColPos; }
            set
            {
                _product2ColPos = value;
                RaisePropertyChanged("Product2ColPos");
            }
        }
        Kiosk.Database.Product _product3;
        public Kiosk.Database.Product Product3
        {
            get { return _product3; }
            set
            {
                _product3 = value;
                RaisePropertyChanged("Product3");
            }
        }

        Visibility product3Visibility;
        public Visibility Product3Visibility
        {
            get { return product3Visibility; }
            set
            {
                product3Visibility = value;
                RaisePropertyChanged("Product3Visibility");
            }
        }

        Image _product3Image;
        public Image Product3Image
        {
            get { return _product3Image; }
            set
            {
                _product3Image = value;
                RaisePropertyChanged("Product3Image");
            }
        }

        int _product3ColPos;
        public int Product3ColPos
        {
            get { return _product3ColPos; }
            set
            {
                _product3ColPos = value;
                RaisePropertyChanged("Product3ColPos");
            }
        }

        Kiosk.Database.Product _product4;
        public Kiosk.Database.Product Product4
        {
            get { return _product4; }
            set
            {
                _product4 = value;
                RaisePropertyChanged("Product4");
            }
        }

        Visibility product4Visibility;
        public Visibility Product4Visibility
        {
            get { return product4Visibility; }
            set
            {
                product4Visibility = value;
                RaisePropertyChanged("Product4Visibility");
            }
        }

        Image _product4Image;
        public Image Product4Image
        {
            get { return _product4Image; }
            set
            {
                _product4Image = value;
                RaisePropertyChanged("Product4Image");
            }
        }

        int _product4ColPos;
        public int Product4ColPos
        {
            get { return _product4ColPos; }
            set
            {
                _product4ColPos = value;
                RaisePropertyChanged("Product4ColPos");
            }
        }

        /// <summary>
        /// Slot 5 is filled only when six buttons exist, which is always an even count.
        /// </summary>
        Kiosk.Database.Product _product5;
        public Kiosk.Database.Product Product5
        {
            get { return _product5; }
            set
            {
                _product5 = value;
                RaisePropertyChanged("Product5");
            }
        }

        Visibility product5Visibility;
        public Visibility Product5Visibility
        {
            get { return product5Visibility; }
            set
            {
                product5Visibility = value;
                RaisePropertyChanged("Product5Visibility");
            }
        }

        Image _product5Image;
        public Image Product5Image
        {
            get { return _product5Image; }
            set
            {
                _product5Image = value;
                RaisePropertyChanged("Product5Image");
            }
        }

        int _product5ColPos;
        public int Product5ColPos
        {
            get { return _product5ColPos; }
            set
            {
                _product5ColPos = value;
                RaisePropertyChanged("Product5ColPos");
            }
        }

        #endregion Products

        #region Button Size Variables
        GridLength _column0;
        /// <summary>
        /// Width of one outer spacer column: 1 star when the button count is even, 0.45 star when
        /// it is odd.
        /// </summary>
        public GridLength Column0
        {
            get { return _column0; }
            set
            {
                _column0 = value;
                RaisePropertyChanged("Column0");
            }
        }

        GridLength _column6;
        /// <summary>
        /// The other outer spacer: 0 star for even counts, so only Column0 takes space, and 0.45
        /// star for odd counts, so both spacers are equal.
        /// </summary>
        public GridLength Column6
        {
            get { return _column6; }
            set
            {
                _column6 = value;
                RaisePropertyChanged("Column6");
            }
        }
        #endregion Button Size Variables
        #endregion Properties

        #region Variables
        /// <summary>
        /// Both service fields are replaced by the ServicesRestarted handler, so methods read them
        /// at call time.
        /// </summary>
        private SessionService.iSessionService sessionService;
        private MiddlewareService.iMiddlewareService middlewareService;
        #endregion Variables

        #region Methods
        #region Constructors
        /// <summary>
        /// ServicesRestarted is hooked here rather than on load, so the service fields are
        /// refreshed even while the view is not shown.
        /// </summary>
        public HotButtonViewModel(SessionService.iSessionService sessionService, MiddlewareService.iMiddlewareService middlewareService)
        {
            this.sessionService = sessionService;
            this.middlewareService = middlewareService;

            SelectProductCommand = new RelayCommand<Kiosk.Database.Product>(SelectProduct);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);

            ((App)Application.Current).ServicesRestarted += HotButtonViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void HotButtonViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            this.sessionService = ((App)Application.Current).SessionService;
            this.middlewareService = ((App)Application.Current).MiddlewareService;
        }
        #endregion Constructors

        /// <summary>
        /// Pairs with ViewLoaded. Removing the handler stops redraws of a view that is off screen,
        /// and keeps repeated loads from adding a second subscription.
        /// </summary>
        private void ViewUnloaded()
        {
            middlewareService.ProductUpdate -= MiddlewareService_ProductUpdate;
        }
        /// <summary>
        /// Draws from the database immediately, then relies on ProductUpdate for later changes.
        /// </summary>
        private void ViewLoaded()
        {
            middlewareService.ProductUpdate += MiddlewareService_ProductUpdate;
            DrawHotButtons();
        }

        private void MiddlewareService_ProductUpdate(object sender, EventArgs e)
        {
            // Dispatcher.Invoke runs the redraw on the UI thread whichever thread raised the
            // event, because the redraw builds Image elements and sets bound properties.
            Application.Current.Dispatcher.Invoke(() => { DrawHotButtons(); });
        }

        /// <summary>
        /// Rebuilds every slot from a new EfDbContext that lives only for this call; all product
        /// lookups below go through that one context.
        /// </summary>
        private void DrawHotButtons()
        {
            using(var context = new Kiosk.Database.EfDbContext())
            {
                // Hiding all slots first means a redraw with fewer buttons than before leaves the
                // surplus slots hidden.
                Product0Visibility = Visibility.Collapsed;
                Product1Visibility = Visibility.Collapsed;
                Product2Visibility = Visibility.Collapsed;
                Product3Visibility = Visibility.Collapsed;
                Product4Visibility = Visibility.Collapsed;
                Product5Visibility = Visibility.Collapsed;

                var jsonHotButtons = new List<Kiosk.Database.HotButton>();
                // The ?? turns a null HotButton into an empty string, so products with null and
                // with empty text are both skipped.
                var hbList = context.Products.Where(x => (x.HotButton ?? string.Empty) != string.Empty).ToList();
                if (hbList.Any())
                {
                    foreach (var hb in hbList)
                    {
                        // Each HotButton text is JSON for a HotButton object. The product's own Id
                        // is written into it so the slot code below can load the product again.
                        var ObjectButton = JsonConvert.DeserializeObject<HotButton>(hb.HotButton);
                        ObjectButton.ProductId = hb.Id;
                        jsonHotButtons.Add(ObjectButton);
                    }
                }

                // OrderBy is stable, then at most six are kept. For example, SortOrder values 4,
                // 1, 9, 1, 7, 3, 2 become 1, 1, 2, 3, 4, 7, with the two 1s in query order and the
                // 9 dropped.
                jsonHotButtons = jsonHotButtons.OrderBy(x => x.SortOrder).Take(6).ToList();

                HotButton hotButton = null;

                // ElementAtOrDefault returns null past the end of the list. With three buttons,
                // only the blocks for indexes 0 to 2 run.
                if (jsonHotButtons.ElementAtOrDefault(0) != null)
                {
                    hotButton = jsonHotButtons[0];
                    // Reloads the product by the Id copied into the button settings, within the
                    // same context.
                    Product0 = context.Products.Where(x => x.Id == hotButton.ProductId).FirstOrDefault();

                    // ShortName replaces the displayed Name only on the loaded object, since no
                    // SaveChanges is called. The extra RaisePropertyChanged makes bindings on
                    // Product0 read it again after the Name change.
                    if (!string.IsNullOrEmpty(hotButton.ShortName))
                    {
                        Product0.Name = hotButton.ShortName;
                        RaisePropertyChanged("Product0");
                    }

                    Product0Visibility = Visibility.Visible;
                    // Visibility is set before the image, so the slot appears even if it has no
                    // glyph.
                    Product0Image = Helpers.HotButtonExtension.GetGlypiconImage(hotButton);
                }
                // Indexes 1 to 5 repeat the slot 0 steps with their own slot properties.
                if (jsonHotButtons.ElementAtOrDefault(1) != null)
                {
                    hotButton = jsonHotButtons[1];
                    Product1 = context.Products.Where(x => x.Id == hotButton.ProductId).FirstOrDefault();

                    if (!string.IsNullOrEmpty(hotButton.ShortName))
                    {
                        Product1.Name = hotButton.ShortName;
                        RaisePropertyChanged("Product1");
                    }

                    Product1Visibility = Visibility.Visible;
                    Product1Image = Helpers.HotButtonExtension.GetGlypiconImage(hotButton);
                }
                if (jsonHotButtons.ElementAtOrDefault(2) != null)
                {
                    hotButton = jsonHotButtons[2];
                    Product2 = context.Products.Where(x => x.Id == hotButton.ProductId).FirstOrDefault();

                    if (!string.IsNullOrEmpty(hotButton.ShortName))
                    {
                        Product2.Name = hotButton.ShortName;
                        RaisePropertyChanged("Product2");
                    }

                    Product2Visibility = Visibility.Visible;
                    Product2Image = Helpers.HotButtonExtension.GetGlypiconImage(hotButton);
                }
                if (jsonHotButtons.ElementAtOrDefault(3) != null)
                {
                    hotButton = jsonHotButtons[3];
                    Product3 = context.Products.Where(x => x.Id == hotButton.ProductId).FirstOrDefault();

                    if (!string.IsNullOrEmpty(hotButton.ShortName))
                    {
                        Product3.Name = hotButton.ShortName;
                        RaisePropertyChanged("Product3");
                    }

                    Product3Visibility = Visibility.Visible;
                    Product3Image = Helpers.HotButtonExtension.GetGlypiconImage(hotButton);
                }
                if (jsonHotButtons.ElementAtOrDefault(4) != null)
                {
                    hotButton = jsonHotButtons[4];
                    Product4 = context.Products.Where(x => x.Id == hotButton.ProductId).FirstOrDefault();

                    if (!string.IsNullOrEmpty(hotButton.ShortName))
                    {
                        Product4.Name = hotButton.ShortName;
                        RaisePropertyChanged("Product4");
                    }

                    Product4Visibility = Visibility.Visible;
                    Product4Image = Helpers.HotButtonExtension.GetGlypiconImage(hotButton);
                }
                if (jsonHotButtons.ElementAtOrDefault(5) != null)
                {
                    hotButton = jsonHotButtons[5];
                    Product5 = context.Products.Where(x => x.Id == hotButton.ProductId).FirstOrDefault();

                    //If ShortName is provided, set the Caption
                    if (!string.IsNullOrEmpty(hotButton.ShortName))
                    {
                        Product5.Name = hotButton.ShortName;
                        RaisePropertyChanged("Product5");
                    }

                    Product5Visibility = Visibility.Visible;
                    Product5Image = Helpers.HotButtonExtension.GetGlypiconImage(hotButton);
                }

                #region Space Distribution
                //Hot button columns exist in between empty columns to create space. If there are an odd number of hot buttons, the space has to be adjusted.

                //Even number of buttons
                if (jsonHotButtons.Count % 2 == 0)
                {
                    // An even count, zero included, centres pairs. Two buttons use columns 2 and
                    // 3, four add 1 and 4, and six add 0 and 5, so later ranks spread outward from
                    // the middle.
                    Column0 = new GridLength(1, GridUnitType.Star);
                    Column6 = new GridLength(0, GridUnitType.Star);
                    Product0ColPos = 2;
                    Product1ColPos = 3;
                    Product2ColPos = 1;
                    Product3ColPos = 4;
                    Product4ColPos = 0;
                    Product5ColPos = 5;
                }
                //Odd number of buttons
                else
                {
                    // An odd count centres rank 0 at column 3. Three buttons add columns 2 and 4,
                    // and five add 1 and 5. Product5ColPos is set here but slot 5 is never visible
                    // with an odd count.
                    Column0 = new GridLength(.45, GridUnitType.Star);
                    Column6 = new GridLength(.45, GridUnitType.Star);
                    Product0ColPos = 3;
                    Product1ColPos = 2;
                    Product2ColPos = 4;
                    Product3ColPos = 1;
                    Product4ColPos = 5;
                    Product5ColPos = 0;
                }
                #endregion Space Distribution
            }
        }

        /// <summary>
        /// Adds the pressed product to the shopping activity obtained from the session service at
        /// the moment of the press.
        /// </summary>
        void SelectProduct(Product product)
        {
            iShoppingActivity shoppingActivity = sessionService.GetActivity<iShoppingActivity>(true);

            shoppingActivity.AddItem(product, null);
        }
        #endregion Methods
    }
}
