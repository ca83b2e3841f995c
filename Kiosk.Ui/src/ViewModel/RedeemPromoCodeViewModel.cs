using CreditHandler;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Activities;
using Kiosk.Ui.Model;
using Kiosk.Ui.View;
using LanguageService;
using SessionService;
using System.Windows;
using System.Windows.Input;
using System;

namespace Kiosk.Ui.ViewModel
{
    /// <summary>
    /// Promo code entry for a stored-value account: the code is typed into TbPromoCode or scanned,
    /// and Redeem hands it to the processing screen, which runs the redeem activity.
    /// </summary>
    public class RedeemPromoCodeViewModel : ViewModelBase
    {
        #region Private Variables
        /// <summary>
        /// How long the processing screen waits for the redeem result before it reports failure.
        /// </summary>
        private const int REDEEM_TIMEOUT = 30000;

        private string _promoCode;
        private string _redeemPromoCodeText;
        private string _redeemText;
        private string _backText;
        private iStoredValueRedeemPromoActivity redeemPromoActivity;
        private iSessionService sessionService;
        private iLanguageService languageService;
        #endregion

        #region Public Properties
        public ICommand RedeemCommand { get; private set; }
        public ICommand BackCommand { get; private set; }
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }

        /// <summary>
        /// The account lookup the code is redeemed against; set by the account screen before this
        /// dialog opens.
        /// </summary>
        public TransactionDto InfoTransaction { get; set; }

        public string PromoCode
        {
            get { return _promoCode; }
            set { _promoCode = value; RaisePropertyChanged("PromoCode"); }
        }

        public string RedeemPromoCodeText
        {
            get { return _redeemPromoCodeText; }
            set { _redeemPromoCodeText = value; RaisePropertyChanged("RedeemPromoCodeText"); }
        }

        public string RedeemText
        {
            get { return _redeemText; }
            set { _redeemText = value; RaisePropertyChanged("RedeemText"); }
        }

        public string BackText
        {
            get { return _backText; }
            set { _backText = value; RaisePropertyChanged("BackText"); }
        }
        #endregion

        #region Constructor
        public RedeemPromoCodeViewModel(iSessionService session, iLanguageService lngSvc)
        {
            sessionService = session;
            languageService = lngSvc;
            RedeemCommand = new RelayCommand(Redeem);
            BackCommand = new RelayCommand(Back);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);

            ((App)Application.Current).ServicesRestarted += RedeemPromoCodeViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void RedeemPromoCodeViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            this.sessionService = ((App)Application.Current).SessionService;
        }
        #endregion

        #region Private Methods
        private void ViewLoaded()
        {
            RedeemPromoCodeText = languageService.GetValueToUpper("REDEEM_PROMO_CODE");
            RedeemText = languageService.GetValueToUpper("SUBMIT");
            BackText = languageService.GetValueToUpper("BACK");
            PromoCode = string.Empty;

            // Focusing the activity attaches the barcode scanner, so a scanned code arrives here.
            redeemPromoActivity = sessionService.GetActivity<iStoredValueRedeemPromoActivity>(true);
            redeemPromoActivity.SetInfoTransaction(InfoTransaction);
            redeemPromoActivity.BarcodeScanned += RedeemPromoActivity_BarcodeScanned;
        }

        private void ViewUnloaded()
        {
            redeemPromoActivity.BarcodeScanned -= RedeemPromoActivity_BarcodeScanned;
        }

        /// <summary>
        /// A scanned code is a complete entry, so it is redeemed at once.
        /// </summary>
        private void RedeemPromoActivity_BarcodeScanned(object sender, string promoCode)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                PromoCode = promoCode;
                Redeem();
            });
        }

        private void Redeem()
        {
            if (string.IsNullOrWhiteSpace(PromoCode))
                return;

            SimpleIoc.Default.GetInstance<RedeemPromoCodeProcessingViewModel>().PromoCode = PromoCode.Trim();
            MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(
                new DialogWindowMessage
                {
                    UserControlType = typeof(RedeemPromoCodeProcessingControl),
                    DialogTimeout = new DialogTimeoutMessage { Name = "RedeemPromoCodeProcessing", Timeout = REDEEM_TIMEOUT }
                }, "RedeemPromoCodeProcessing"));
        }

        /// <summary>
        /// Leaves the promo activity and returns to the account screen, which focuses the
        /// stored-value activity again.
        /// </summary>
        private void Back()
        {
            sessionService.Complete(redeemPromoActivity);
            MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(
                new DialogWindowMessage
                {
                    UserControlType = typeof(StoredValueManageAccountControl),
                    DialogTimeout = new DialogTimeoutMessage { Timeout = 10000 }
                }, "ManageAccount"));
        }
        #endregion
    }
}
