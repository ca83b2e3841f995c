/*
 * Wraps one shopping cart item for display and opens a product-info dialog when the item is
 * selected.
 */
using Kiosk.Database;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Model;
using Kiosk.Ui.View;
using System.Windows.Input;
using ShoppingCartService;
using Kiosk.Ui.Activities;
using SessionService;

namespace Kiosk.Ui.ViewModel {
  public class CartItemViewModel : ViewModelBase {

    #region Private Variables
    private Product _product;
    private int _quantity;
    private string _scannedBarcode;
    #endregion

    #region Public Properties
    public ICommand SelectProductCommand { get; private set; }
    public Product Product {
      get { return _product; }
      set {
        _product = value;
        RaisePropertyChanged("Product");
      }
    }
    public int Quantity {
      get { return _quantity; }
      set {
        _quantity = value;
        RaisePropertyChanged("Quantity");
      }
    }
    public string ScannedBarcode {
      get { return _scannedBarcode; }
      set {
        _scannedBarcode = value;
        RaisePropertyChanged("ScannedBarcode");
      }
    }
    #endregion

    #region Constructor
    /// <summary>
    /// Values are copied once here, so later changes to the ShoppingCartItem show only if a new
    /// view model is built.
    /// </summary>
    public CartItemViewModel(ShoppingCartItem item) {
      Product = item.Product;
      Quantity = item.Quantity;
      ScannedBarcode = item.ScannedBarcode;
      SelectProductCommand = new RelayCommand(SelectProduct);
    }
    #endregion

    #region Private Methods
    /// <summary>
    /// The shared ProductInfoViewModel from the IoC container is filled with this item before the
    /// ShowProductInfo message goes out, so the dialog finds its data ready. The dialog carries a
    /// 30000 ms timeout named ProductInfo.
    /// </summary>
    private void SelectProduct() {
      var msgTimeout = new DialogTimeoutMessage { Name = "ProductInfo", Timeout = 30000 };
      var productInfoViewModel = SimpleIoc.Default.GetInstance<ProductInfoViewModel>();
      productInfoViewModel.SetProductInfo(this);
      var dialogMessage = new DialogWindowMessage { UserControlType = typeof(ProductInfoControl), DialogTimeout = msgTimeout };
      MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(dialogMessage, "ShowProductInfo"));
    }
    #endregion
  }
}
