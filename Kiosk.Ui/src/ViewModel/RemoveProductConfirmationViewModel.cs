/*
 * Drives the dialog that asks whether to remove a product from the shopping cart. The caller
 * assigns SelectedProduct before the view loads. The load formats the product name into a
 * localized template and fills the button captions. Yes and No both send a "Close" dialog message,
 * and Yes then calls RemoveAllItem with the product on the shopping cart service, which is
 * replaced when the application raises ServicesRestarted.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Activities;
using Kiosk.Ui.Model;
using Kiosk.Ui.View;
using LanguageService;
using NLog;
using System;
using System.Windows.Input;
using System.Windows;

namespace Kiosk.Ui.ViewModel
{
    public class RemoveProductConfirmationViewModel : ViewModelBase
    {
        private string _yesText;
        private string _noText;

        private string _productName;
        private string _removeProductMessage;

        private ShoppingCartService.iShoppingCartService shoppingCartService;
        private iLanguageService languageService;

        public ICommand YesCommand { get; private set; }
        public ICommand NoCommand { get; private set; }
        public ICommand ViewLoadedCommand { get; set; }
        public ICommand ViewUnloadedCommand { get; set; }

        /// <summary>
        /// Yes dereferences this without a check, so it must be set whenever the dialog can be
        /// confirmed.
        /// </summary>
        public ShoppingCartService.ShoppingCartItem SelectedProduct { get; set; }
        public string ProductName
        {
            get { return _productName; }
            set
            {
                _productName = value;
                RaisePropertyChanged("ProductName");
            }
        }

        public string RemoveProductMessage
        {
            get { return _removeProductMessage; }
            set { _removeProductMessage = value; RaisePropertyChanged("RemoveProductMessage"); }
        }

        public string YesText
        {
            get { return _yesText; }
            set { _yesText = value; RaisePropertyChanged("YesText"); }
        }

        public string NoText
        {
            get { return _noText; }
            set { _noText = value; RaisePropertyChanged("NoText"); }
        }
        public RemoveProductConfirmationViewModel(ShoppingCartService.iShoppingCartService shoppingCartService, iLanguageService lngSvc)
        {
            this.shoppingCartService = shoppingCartService;
            languageService = lngSvc;

            YesCommand = new RelayCommand(Yes);
            NoCommand = new RelayCommand(No);

            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);

            ((App)Application.Current).ServicesRestarted += RemoveProductConfirmationViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void RemoveProductConfirmationViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            this.shoppingCartService = ((App)Application.Current).ShoppingCartService;
        }

        private void ViewLoaded()
        {
            if(SelectedProduct != null)
            {
                // The template's {0} takes the product name; with no product, the message stays as
                // the last unload left it, which is empty.
                RemoveProductMessage = String.Format(languageService.GetValueToUpper("REMOVE_PRODUCT_CONFIRMATION"), SelectedProduct.Product.Name);
            }

            YesText = languageService.GetValueToUpper("YES");
            // An application resource named NO, when present, supplies the language key for the No
            // caption; otherwise the literal key "NO" is used.
            string no = System.Windows.Application.Current.Resources["NO"] != null ? System.Windows.Application.Current.Resources["NO"].ToString() : "NO";
            NoText = languageService.GetValueToUpper(no);
        }

        private void ViewUnloaded()
        {
            // Clearing here keeps a later showing without a SelectedProduct from displaying the
            // previous product's question.
            RemoveProductMessage = String.Empty;
        }

        private void Yes()
        {
            // The dialog is closed before the removal, so the close message goes out even if
            // RemoveAllItem throws.
            CloseDialogue();
            shoppingCartService.RemoveAllItem(SelectedProduct.Product);
        }

        private void No()
        {
            CloseDialogue();
        }

        private void CloseDialogue()
        {
            // Sends no control type, only the "Close" notification, to whatever listens for dialog
            // window messages.
            MessengerInstance.Send(
                new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage { UserControlType = null },
                "Close"));
        }
    }
}
