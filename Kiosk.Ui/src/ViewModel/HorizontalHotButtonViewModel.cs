/*
 * Fills up to six hot-button slots on a horizontal bar from product rows whose HotButton column
 * holds JSON settings, and hands a chosen product to the session's shopping activity.
 * DrawHotButtons runs once in the constructor and again on the UI thread whenever the middleware
 * raises ProductUpdate. It hides all slots, reads and sorts the button settings, fills the first
 * slots in sort order, then sets column positions and edge widths for an even or odd count. The
 * four service references are shared state: the constructor sets them, and ServicesRestarted
 * replaces them with the App's current instances. SelectProductCommand passes its bound Product to
 * SelectProduct.
 */
using CreditHandler;
using DeviceService;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Database;
using Kiosk.Ui.Activities;
using Kiosk.Ui.Helpers;
using MiddlewareService;
using Newtonsoft.Json;
using SessionService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Kiosk.Ui.ViewModel
{
    public class HorizontalHotButtonViewModel : ViewModelBase
    {
        /// <summary>
        /// The four service references below start as the constructor arguments and are overwritten
        /// with the App's instances on each ServicesRestarted, so later calls always go through
        /// whichever set was installed last.
        /// </summary>
        private SessionService.iSessionService SessionService { get; set; }
        private DeviceService.iDeviceService DeviceService { get; set; }
        private CreditHandler.iCreditHandlerService CreditHandlerService { get; set; }
        private MiddlewareService.iMiddlewareService MiddlewareService { get; set; }

        public ICommand SelectProductCommand { get; private set; }

        /// <summary>
        /// Each of the six slots, numbered 0 to 5, has four bound properties: the product shown,
        /// its visibility, its glyph image and its column position. DrawHotButtons fills slot n
        /// from the n-th button after sorting, and a slot with no button is only collapsed, so its
        /// Product and image keep whatever they held before.
        /// </summary>
        private Product _product0;
        public Product Product0
        {
            get { return _product0; }
            set
            {
                _product0 = value;
                this.RaisePropertyChanged();
            }
        }

        private Visibility product0Visibility;
        public Visibility Product0Visibility
        {
            get { return product0Visibility; }
            set
            {
                product0Visibility = value;
                this.RaisePropertyChanged();
            }
        }

        private System.Windows.Controls.Image _product0Image;
        public System.Windows.Controls.Image Product0Image
        {
            get { return _product0Image; }
            set
            {
                _product0Image = value;
                this.RaisePropertyChanged();
            }
        }

        private int _product0ColPos;
        public int Product0ColPos
        {
            get { return _product0ColPos; }
            set
            {
                _product0ColPos = value;
                this.RaisePropertyChanged();
            }
        }

        private Product _product1;
        public Product Product1
        {
            get { return _product1; }
            set
            {
                _product1 = value;
                this.RaisePropertyChanged();
            }
        }

        private Visibility product1Visibility;
        public Visibility Product1Visibility
        {
            get { return product1Visibility; }
            set
            {
                product1Visibility = value;
                this.RaisePropertyChanged();
            }
        }

        private System.Windows.Controls.Image _product1Image;
        public System.Windows.Controls.Image Product1Image
        {
            get { return _product1Image; }
            set
            {
                _product1Image = value;
                this.RaisePropertyChanged();
            }
        }

        private int _product1ColPos;
        public int Product1ColPos
        {
            get { return _product1ColPos; }
            set
            {
                _product1ColPos = value;
                this.RaisePropertyChanged();
            }
        }

        private Product _product2;
        public Product Product2
        {
            get { return _product2; }
            set
            {
                _product2 = value;
                this.RaisePropertyChanged();
            }
        }

        private Visibility product2Visibility;
        public Visibility Product2Visibility
        {
            get { return product2Visibility; }
            set
            {
                product2Visibility = value;
                this.RaisePropertyChanged();
            }
        }

        private System.Windows.Controls.Image _product2Image;
        public System.Windows.Controls.Image Product2Image
        {
            get { return _product2Image; }
            set
            {
                _product2Image = value;
                this.RaisePropertyChanged();
            }
        }

        private int _product2ColPos;
        public int Product2ColPos
        {
            get { return _product2ColPos; }
            set
            {
                _product2ColPos = value;
                this.RaisePropertyChanged();
            }
        }

        private Product _product3;
        public Product Product3
        {
            get { return _product3; }
            set
            {
                _product3 = value;
                this.RaisePropertyChanged();
            }
        }

        private Visibility product3Visibility;
        public Visibility Product3Visibility
        {
            get { return product3Visibility; }
            set
            {
                product3Visibility = value;
                this.RaisePropertyChanged();
            }
        }

        private System.Windows.Controls.Image _product3Image;
        public System.Windows.Controls.Image Product3Image
        {
            get { return _product3Image; }
            set
            {
                _product3Image = value;
                this.RaisePropertyChanged();
            }
        }

        private int _product3ColPos;
        public int Product3ColPos
        {
            get { return _product3ColPos; }
            set
            {
                _product3ColPos = value;
                this.RaisePropertyChanged();
            }
        }

        private Product _product4;
        public Product Product4
        {
            get { return _product4; }
            set
            {
                _product4 = value;
                this.RaisePropertyChanged();
            }
        }

        private Visibility product4Visibility;
        public Visibility Product4Visibility
        {
            get { return product4Visibility; }
            set
            {
                product4Visibility = value;
                this.RaisePropertyChanged();
            }
        }

        private System.Windows.Controls.Image _product4Image;
        public System.Windows.Controls.Image Product4Image
        {
            get { return _product4Image; }
            set
            {
                _product4Image = value;
                this.RaisePropertyChanged();
            }
        }

        private int _product4ColPos;
        public int Product4ColPos
        {
            get { return _product4ColPos; }
            set
            {
                _product4ColPos = value;
                this.RaisePropertyChanged();
            }
        }

        private Product _product5;
        public Product Product5
        {
            get { return _product5; }
            set
            {
                _product5 = value;
                this.RaisePropertyChanged();
            }
        }

        private Visibility product5Visibility;
        public Visibility Product5Visibility
        {
            get { return product5Visibility; }
            set
            {
                product5Visibility = value;
                this.RaisePropertyChanged();
            }
        }

        private System.Windows.Controls.Image _product5Image;
        public System.Windows.Controls.Image Product5Image
        {
            get { return _product5Image; }
            set
            {
                _product5Image = value;
                this.RaisePropertyChanged();
            }
        }

        private int _product5ColPos;
        public int Product5ColPos
        {
            get { return _product5ColPos; }
            set
            {
                _product5ColPos = value;
                this.RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Widths of the two edge columns. DrawHotButtons sets them to 1 and 0 star for an even
        /// button count and to 0.45 star each for an odd count.
        /// </summary>
        private GridLength _column0;
        public GridLength Column0
        {
            get { return _column0; }
            set
            {
                _column0 = value;
                this.RaisePropertyChanged();
            }
        }

        private GridLength _column6;
        public GridLength Column6
        {
            get { return _column6; }
            set
            {
                _column6 = value;
                this.RaisePropertyChanged();
            }
        }

        static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public HorizontalHotButtonViewModel(iSessionService sessionService, iDeviceService deviceService, iCreditHandlerService creditHandlerService, iMiddlewareService middlewareService)
        {
            this.SessionService = sessionService;
            this.DeviceService = deviceService;
            this.CreditHandlerService = creditHandlerService;
            this.MiddlewareService = middlewareService;
            // The first draw happens before the ProductUpdate subscription, so the bar is filled
            // even if the middleware never raises an update.
            DrawHotButtons();
            this.MiddlewareService.ProductUpdate += MiddlewareService_ProductUpdate;

            SelectProductCommand = new RelayCommand<Product>(SelectProduct);

            ((App)Application.Current).ServicesRestarted += HorizontalHotButtonViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart. The ProductUpdate handler
        /// is moved from the previous middleware instance to the new one.
        /// </summary>
        private void HorizontalHotButtonViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            // The handler has to be removed from the old middleware before the property is
            // overwritten, because after the swap the -= would act on the new instance and leave
            // the old one still calling DrawHotButtons.
            this.MiddlewareService.ProductUpdate -= MiddlewareService_ProductUpdate;
            this.SessionService = ((App)Application.Current).SessionService;
            this.DeviceService = ((App)Application.Current).DeviceService;
            this.CreditHandlerService = ((App)Application.Current).CreditHandlerService;
            this.MiddlewareService = ((App)Application.Current).MiddlewareService;
            this.MiddlewareService.ProductUpdate += MiddlewareService_ProductUpdate;
        }

        private void MiddlewareService_ProductUpdate(object sender, EventArgs e)
        {
            // Invoke runs the redraw on the UI thread and blocks the raising thread until it
            // finishes, so the bound properties set by DrawHotButtons are only changed on the
            // dispatcher thread when the redraw comes from this path.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                DrawHotButtons();
            }));
        }

        public void DrawHotButtons()
        {
            // The context is disposed when the method returns, yet the Product entities read from
            // it stay assigned to the slot properties and remain bound after that.
            using (EfDbContext db = new EfDbContext())
            {
                // All slots are collapsed first, so any slot that the following steps do not fill
                // stays hidden, including slots that were filled by an earlier draw.
                Product0Visibility = Visibility.Collapsed;
                Product1Visibility = Visibility.Collapsed;
                Product2Visibility = Visibility.Collapsed;
                Product3Visibility = Visibility.Collapsed;
                Product4Visibility = Visibility.Collapsed;
                Product5Visibility = Visibility.Collapsed;

                var hotButtons = new List<HotButton>();
                // Rows whose HotButton is null or empty are both left out, because the null is
                // coalesced to an empty string before the comparison.
                var products = db.Products.Where(x => (x.HotButton ?? string.Empty) != string.Empty).ToList();
                if (products.Any())
                {
                    foreach (var prod in products)
                    {
                        var hotButton = JsonConvert.DeserializeObject<HotButton>(prod.HotButton);
                        // The product's own Id is written over whatever ProductId the JSON holds,
                        // so each button always points at the row it was read from.
                        hotButton.ProductId = prod.Id;
                        hotButtons.Add(hotButton);
                    }
                }

                // OrderBy keeps the database order for equal SortOrder values, and only the first
                // six are kept. For example, eight buttons with SortOrder 5, 1, 3, 1, 9, 2, 7, 4
                // become 1, 1, 2, 3, 4, 5, and the buttons with 7 and 9 are not shown.
                hotButtons = hotButtons.OrderBy(x => x.SortOrder).Take(6).ToList();

                HotButton hb = null;

                // The list holds at most six entries after Take, so ElementAtOrDefault(n) is
                // non-null exactly when more than n buttons exist. Each later block uses the same
                // test for its own slot.
                if (hotButtons.ElementAtOrDefault(0) != null)
                {
                    hb = hotButtons[0];
                    // The product is read again by the button's ProductId, and if the button has a
                    // ShortName it is written over the product's Name.
                    Product0 = db.Products.Where(x => x.Id == hb.ProductId).FirstOrDefault();
                    if (!string.IsNullOrEmpty(hb.ShortName))
                    {
                        Product0.Name = hb.ShortName;
                        // The Product0 setter already raised its notification before Name changed,
                        // so it is raised again for bindings to pick up the short name.
                        this.RaisePropertyChanged("Product0");
                    }
                        
                    Product0Visibility = Visibility.Visible;
                    // Visibility and image are set only for filled slots; the image comes from the
                    // button's own settings.
                    Product0Image = hb.GetGlypiconImage();
                }

                if (hotButtons.ElementAtOrDefault(1) != null)
                {
                    hb = hotButtons[1];
                    Product1 = db.Products.Where(x => x.Id == hb.ProductId).FirstOrDefault();
                    if(!string.IsNullOrEmpty(hb.ShortName))
                    {
                        Product1.Name = hb.ShortName;
                        this.RaisePropertyChanged("Product1");
                    }
                        
                    Product1Visibility = Visibility.Visible;
                    Product1Image = hb.GetGlypiconImage();
                }

                if (hotButtons.ElementAtOrDefault(2) != null)
                {
                    hb = hotButtons[2];
                    Product2 = db.Products.Where(x => x.Id == hb.ProductId).FirstOrDefault();
                    if(!string.IsNullOrEmpty(hb.ShortName))
                    {
                        Product2.Name = hb.ShortName;
                        this.RaisePropertyChanged("Product2");
                    }

                    Product2Visibility = Visibility.Visible;
                    Product2Image = hb.GetGlypiconImage();
                }

                if (hotButtons.ElementAtOrDefault(3) != null)
                {
                    hb = hotButtons[3];
                    Product3 = db.Products.Where(x => x.Id == hb.ProductId).FirstOrDefault();
                    if(!string.IsNullOrEmpty(hb.ShortName))
                    {
                        Product3.Name = hb.ShortName;
                        this.RaisePropertyChanged("Product3");
                    }

                    Product3Visibility = Visibility.Visible;
                    Product3Image = hb.GetGlypiconImage();
                }

                if (hotButtons.ElementAtOrDefault(4) != null)
                {
                    hb = hotButtons[4];
                    Product4 = db.Products.Where(x => x.Id == hb.ProductId).FirstOrDefault();
                    if (!string.IsNullOrEmpty(hb.ShortName))
                    {
                        Product4.Name = hb.ShortName;
                        this.RaisePropertyChanged("Product4");
                    }
                        
                    Product4Visibility = Visibility.Visible;
                    Product4Image = hb.GetGlypiconImage();
                }

                if (hotButtons.ElementAtOrDefault(5) != null)
                {
                    hb = hotButtons[5];
                    Product5 = db.Products.Where(x => x.Id == hb.ProductId).FirstOrDefault();
                    if (!string.IsNullOrEmpty(hb.ShortName))
                    {
                        Product5.Name = hb.ShortName;
                        this.RaisePropertyChanged("Product5");
                    }

                    Product5Visibility = Visibility.Visible;
                    Product5Image = hb.GetGlypiconImage();
                }
                
                // A count of zero also takes this branch. Both branches put the first-sorted
                // buttons nearest the middle and alternate outward. For an even count, positions 0
                // to 5 read Product4, Product2, Product0, Product1, Product3, Product5, so four
                // buttons sit at positions 1 to 4 with Product0 and Product1 in the middle.
                if(hotButtons.Count % 2 == 0)
                {
                    Column0 = new GridLength(1, GridUnitType.Star);
                    Column6 = new GridLength(0, GridUnitType.Star);

                    Product0ColPos = 2;
                    Product1ColPos = 3;
                    Product2ColPos = 1;
                    Product3ColPos = 4;
                    Product4ColPos = 0;
                    Product5ColPos = 5;

                }
                else
                {
                    // For an odd count the two edge columns are given equal widths and the order
                    // is mirrored. Positions 0 to 5 read Product5, Product3, Product1, Product0,
                    // Product2, Product4, so three buttons sit at positions 2 to 4 with Product0
                    // in the middle.
                    Column0 = new GridLength(.45, GridUnitType.Star);
                    Column6 = new GridLength(.45, GridUnitType.Star);

                    Product0ColPos = 3;
                    Product1ColPos = 2;
                    Product2ColPos = 4;
                    Product3ColPos = 1;
                    Product4ColPos = 5;
                    Product5ColPos = 0;
                }
            }
        }

        /// <summary>
        /// Adds the product through the shopping activity the App registered with the session.
        /// The product comes from the command parameter and may carry the short name in place of
        /// its full name.
        /// </summary>
        public void SelectProduct(Product product)
        {
            // The activity is looked up on the current SessionService, so after a service restart
            // it comes from the new session instance.
            var shoppingActivity = this.SessionService.GetActivity<iShoppingActivity>();

            shoppingActivity.AddItem(product, null);
        }
    }
}
