using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Model;
using Kiosk.Ui.View;
using LanguageService;
using ShoppingCartService;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System;

namespace Kiosk.Ui.ViewModel
{
    /// <summary>
    /// Product info dialog for one cart line: name, price and quantity, with plus, minus and
    /// remove. Every change goes through the cart service; the quantity shown is read back from
    /// the cart afterwards.
    /// </summary>
    public class ProductInfoViewModel : ViewModelBase
    {
        #region Private Variables
        private CartItemViewModel _selectedProduct;
        private string _productName;
        private string _productPrice;
        private int _quantity;
        private string _quantityText;
        private string _priceText;
        private string _removeText;
        private string _doneText;
        private iShoppingCartService shoppingCartService;
        private iLanguageService languageService;
        #endregion

        #region Public Properties
        public ICommand AddCommand { get; private set; }
        public ICommand RemoveCommand { get; private set; }
        public ICommand RemoveAllCommand { get; private set; }
        public ICommand DoneCommand { get; private set; }
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }

        /// <summary>
        /// The cart line shown; set by the shopping cart before the dialog opens.
        /// </summary>
        public CartItemViewModel SelectedProduct
        {
            get { return _selectedProduct; }
            set
            {
                _selectedProduct = value;
                RaisePropertyChanged("SelectedProduct");
                UpdateProductInfo();
            }
        }

        public string ProductName
        {
            get { return _productName; }
            set { _productName = value; RaisePropertyChanged("ProductName"); }
        }

        public string ProductPrice
        {
            get { return _productPrice; }
            set { _productPrice = value; RaisePropertyChanged("ProductPrice"); }
        }

        public int Quantity
        {
            get { return _quantity; }
            set { _quantity = value; RaisePropertyChanged("Quantity"); }
        }

        public string QuantityText
        {
            get { return _quantityText; }
            set { _quantityText = value; RaisePropertyChanged("QuantityText"); }
        }

        public string PriceText
        {
            get { return _priceText; }
            set { _priceText = value; RaisePropertyChanged("PriceText"); }
        }

        public string RemoveText
        {
            get { return _removeText; }
            set { _removeText = value; RaisePropertyChanged("RemoveText"); }
        }

        public string DoneText
        {
            get { return _doneText; }
            set { _doneText = value; RaisePropertyChanged("DoneText"); }
        }
        #endregion

        #region Constructor
        public ProductInfoViewModel(iShoppingCartService shoppingCartService, iLanguageService lngSvc)
        {
            this.shoppingCartService = shoppingCartService;
            this.languageService = lngSvc;
            AddCommand = new RelayCommand(Add);
            RemoveCommand = new RelayCommand(Remove);
            RemoveAllCommand = new RelayCommand(RemoveAll);
            DoneCommand = new RelayCommand(Done);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);

            ((App)Application.Current).ServicesRestarted += ProductInfoViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void ProductInfoViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            this.shoppingCartService = ((App)Application.Current).ShoppingCartService;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Called by a cart line before it opens this dialog.
        /// </summary>
        public void SetProductInfo(CartItemViewModel item)
        {
            SelectedProduct = item;
        }
        #endregion

        #region Private Methods
        private void ViewLoaded()
        {
            QuantityText = languageService.GetValueToUpper("QUANTITY");
            PriceText = languageService.GetValueToUpper("PRICE");
            RemoveText = languageService.GetValueToUpper("REMOVE_ALL");
            DoneText = languageService.GetValueToUpper("DONE");
            UpdateProductInfo();

            MessengerInstance.Register<NotificationMessage<DialogTimeoutMessage>>(this, DialogTimedOut);
        }

        private void ViewUnloaded()
        {
            MessengerInstance.Unregister<NotificationMessage<DialogTimeoutMessage>>(this, DialogTimedOut);
        }

        /// <summary>
        /// The cart line opens this dialog with a 30 second timeout, after which it closes.
        /// </summary>
        private void DialogTimedOut(NotificationMessage<DialogTimeoutMessage> msg)
        {
            Application.Current.Dispatcher.Invoke(Done);
        }

        private void UpdateProductInfo()
        {
            if (SelectedProduct == null)
                return;

            ProductName = SelectedProduct.Product.Name;
            ProductPrice = SelectedProduct.Product.Price.ToString("c");
            // The line is read back from the cart, so a change the cart refused (a limit) shows
            // the quantity the cart really holds; a removed line shows 0.
            ShoppingCartItem cartItem = shoppingCartService.GetShoppingCart().FirstOrDefault(x => x.Product.Id == SelectedProduct.Product.Id);
            Quantity = cartItem?.Quantity ?? 0;
        }

        private void Add()
        {
            shoppingCartService.AddItem(SelectedProduct.Product, SelectedProduct.ScannedBarcode);
            UpdateProductInfo();
        }

        /// <summary>
        /// Removing the last unit asks the cart for a confirmation, which the shopping cart shows
        /// in place of this dialog.
        /// </summary>
        private void Remove()
        {
            shoppingCartService.RemoveItem(SelectedProduct.Product, true);
            UpdateProductInfo();
        }

        private void RemoveAll()
        {
            SimpleIoc.Default.GetInstance<RemoveProductConfirmationViewModel>().SelectedProduct = new ShoppingCartItem()
            {
                Product = SelectedProduct.Product,
                Quantity = Quantity,
                ScannedBarcode = SelectedProduct.ScannedBarcode
            };

            MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(
                new DialogWindowMessage { UserControlType = typeof(RemoveProductConfirmationControl) }, "DisplayRemoveConfirm"));
        }

        private void Done()
        {
            MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage(), "Close"));
        }
        #endregion
    }
}
