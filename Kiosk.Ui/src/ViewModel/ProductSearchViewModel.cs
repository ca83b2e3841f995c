/*
 * Lets the user find a product by name or barcode and add it to the cart. On view load the
 * captions are set, the middleware's ProductUpdate event is hooked, the product list is read from
 * the database sorted by name and the search text is cleared; unload unhooks the event and clears
 * the text again. Every change to SearchString filters the in-memory list at once, and a product
 * update reloads the list and filters it again on the UI thread. Choosing a result hands it to the
 * session's shopping activity and then closes the dialog with the same message as Cancel.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Database;
using Kiosk.Ui.Activities;
using Kiosk.Ui.Model;
using LanguageService;
using MiddlewareService;
using NLog;
using SessionService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Kiosk.Ui.ViewModel
{
    /// <summary>
    /// Product search dialog: the typed text is matched against product names and barcodes, and
    /// choosing a result adds it to the cart through the shopping activity.
    /// </summary>
    public class ProductSearchViewModel : ViewModelBase
    {
        #region Private Variables
        /// <summary>
        /// Shared by every instance; here it only records a failed product load.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private string _searchString;
        private List<Product> _searchResults;
        private string _productSearchText;
        private string _cancelText;
        /// <summary>
        /// The in-memory list that Search filters; LoadProducts replaces it as a whole, and a
        /// failed load swaps in an empty list, so it is never null.
        /// </summary>
        private List<Product> products;
        private iSessionService sessionService;
        private iMiddlewareService middlewareService;
        private iLanguageService languageService;
        #endregion

        #region Public Properties
        public ICommand SelectProductCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }

        /// <summary>
        /// Bound to TbSearchString; every change runs the search again.
        /// </summary>
        public string SearchString
        {
            get { return _searchString; }
            set
            {
                _searchString = value;
                RaisePropertyChanged("SearchString");
                // Setting the text to empty also runs Search, which is how ViewLoaded and
                // ViewUnloaded empty the result list.
                Search();
            }
        }

        public List<Product> SearchResults
        {
            get { return _searchResults; }
            set { _searchResults = value; RaisePropertyChanged("SearchResults"); }
        }

        public string ProductSearchText
        {
            get { return _productSearchText; }
            set { _productSearchText = value; RaisePropertyChanged("ProductSearchText"); }
        }

        public string CancelText
        {
            get { return _cancelText; }
            set { _cancelText = value; RaisePropertyChanged("CancelText"); }
        }
        #endregion

        #region Constructor
        public ProductSearchViewModel(iSessionService sessionService, iMiddlewareService middlewareService, iLanguageService lngSvc)
        {
            this.sessionService = sessionService;
            this.middlewareService = middlewareService;
            this.languageService = lngSvc;
            // Starting with empty lists lets Search run, and the bindings read, before the first
            // load without meeting null.
            products = new List<Product>();
            SearchResults = new List<Product>();
            // Typed command: the view passes the chosen result as the command parameter.
            SelectProductCommand = new RelayCommand<Product>(SelectProduct);
            CancelCommand = new RelayCommand(Cancel);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);

            ((App)Application.Current).ServicesRestarted += ProductSearchViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void ProductSearchViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            this.sessionService = ((App)Application.Current).SessionService;
            this.middlewareService = ((App)Application.Current).MiddlewareService;
        }
        #endregion

        #region Private Methods
        private void ViewLoaded()
        {
            ProductSearchText = languageService.GetValueToUpper("PRODUCT_SEARCH");
            CancelText = languageService.GetValueToUpper("CANCEL");

            // Hooked for as long as the view is loaded; each load must be matched by an unload, or
            // the handler is attached twice and every update reloads twice.
            middlewareService.ProductUpdate += MiddlewareService_ProductUpdate;
            // The list is loaded before the text is cleared, so the Search run by the clear
            // already works on fresh data.
            LoadProducts();
            SearchString = string.Empty;
        }

        private void ViewUnloaded()
        {
            middlewareService.ProductUpdate -= MiddlewareService_ProductUpdate;
            SearchString = string.Empty;
        }

        /// <summary>
        /// The product list is reloaded when the middleware has pulled new products, and the
        /// current search is run again on it.
        /// </summary>
        private void MiddlewareService_ProductUpdate(object sender, EventArgs e)
        {
            // Invoke runs the reload and the new filter on the UI thread, where the bound
            // SearchResults is set, and the raising thread waits until both finish.
            Application.Current.Dispatcher.Invoke(() =>
            {
                LoadProducts();
                Search();
            });
        }

        private void LoadProducts()
        {
            try
            {
                // A fresh context per load; ToList reads every row before the context is disposed,
                // so the list does not depend on it.
                using (EfDbContext context = new EfDbContext())
                {
                    products = context.Products.OrderBy(x => x.Name).ToList();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "ProductSearchViewModel - An exception was thrown while loading the products");
                // After a failed load, searches return nothing until a later load succeeds.
                products = new List<Product>();
            }
        }

        /// <summary>
        /// Matches the text, in any letter case, inside a product's name or its barcode list. An
        /// empty search shows no results.
        /// </summary>
        private void Search()
        {
            // Whitespace-only text counts as empty.
            if (string.IsNullOrWhiteSpace(SearchString))
            {
                SearchResults = new List<Product>();
                return;
            }

            // The trimmed text is matched as a substring, so " cola " finds "Diet Cola", and a
            // barcode fragment such as "4567" matches any product whose barcode text contains it.
            string search = SearchString.Trim();
            SearchResults = products.Where(x => (x.Name != null && x.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
                                             || (x.Barcodes != null && x.Barcodes.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0))
                                    .ToList();
        }

        private void SelectProduct(Product product)
        {
            // The cart change goes through the session's shopping activity, not through this
            // dialog; the dialog then closes just as Cancel does.
            sessionService.GetActivity<iShoppingActivity>(true).AddItem(product);
            Cancel();
        }

        private void Cancel()
        {
            // The search text itself is cleared when the view unloads, not here.
            MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage(), "Cancel"));
        }
        #endregion
    }
}
