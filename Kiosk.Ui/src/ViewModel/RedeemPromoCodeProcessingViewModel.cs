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
    /// Waiting screen while a promo code is redeemed; it starts the redemption when it loads and
    /// shows the success screen with the credit gained, or the failure screen on a failure or a
    /// dialog timeout.
    /// </summary>
    public class RedeemPromoCodeProcessingViewModel : ViewModelBase
    {
        #region Private Variables
        private string _processingText;
        private iStoredValueRedeemPromoActivity redeemPromoActivity;
        private iSessionService sessionService;
        private iCreditHandlerService creditHandlerService;
        private iLanguageService languageService;
        #endregion

        #region Public Properties
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }

        /// <summary>
        /// The code to redeem; set by the entry screen before this dialog opens.
        /// </summary>
        public string PromoCode { get; set; }

        public string ProcessingText
        {
            get { return _processingText; }
            set { _processingText = value; RaisePropertyChanged("ProcessingText"); }
        }
        #endregion

        #region Constructor
        public RedeemPromoCodeProcessingViewModel(iSessionService session, iCreditHandlerService creditHandlerService, iLanguageService lngSvc)
        {
            sessionService = session;
            this.creditHandlerService = creditHandlerService;
            languageService = lngSvc;
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);

            ((App)Application.Current).ServicesRestarted += RedeemPromoCodeProcessingViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void RedeemPromoCodeProcessingViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            this.sessionService = ((App)Application.Current).SessionService;
            this.creditHandlerService = ((App)Application.Current).CreditHandlerService;
        }
        #endregion

        #region Private Methods
        private void ViewLoaded()
        {
            ProcessingText = languageService.GetValueToUpper("REDEEM_PROMO_CODE_PROCESSING");

            MessengerInstance.Register<NotificationMessage<DialogTimeoutMessage>>(this, DialogTimedOut);

            // The handlers are attached before Redeem, so a result raised while submitting is
            // caught.
            redeemPromoActivity = sessionService.GetActivity<iStoredValueRedeemPromoActivity>(true);
            redeemPromoActivity.RedeemPromoSuccess += RedeemPromoActivity_RedeemPromoSuccess;
            redeemPromoActivity.RedeemPromoFailure += RedeemPromoActivity_RedeemPromoFailure;
            redeemPromoActivity.Redeem(PromoCode);
        }

        private void ViewUnloaded()
        {
            MessengerInstance.Unregister<NotificationMessage<DialogTimeoutMessage>>(this, DialogTimedOut);
            redeemPromoActivity.RedeemPromoSuccess -= RedeemPromoActivity_RedeemPromoSuccess;
            redeemPromoActivity.RedeemPromoFailure -= RedeemPromoActivity_RedeemPromoFailure;
        }

        /// <summary>
        /// The credit handler reports the credit added in the account attribute
        /// "Redeemed_Credit"; without it the success screen shows zero.
        /// </summary>
        private void RedeemPromoActivity_RedeemPromoSuccess(object sender, TransactionDto e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                decimal redeemedCredit = 0;
                string value = null;
                if (e.StoredValueInfo?.Attributes != null && e.StoredValueInfo.Attributes.TryGetValue("Redeemed_Credit", out value))
                {
                    decimal.TryParse(value, out redeemedCredit);
                }

                SimpleIoc.Default.GetInstance<RedeemPromoCodeSuccessViewModel>().SetRedeemedCredit(redeemedCredit);
                MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(
                    new DialogWindowMessage { UserControlType = typeof(RedeemPromoCodeSuccessControl) }, "RedeemPromoCodeSuccess"));
            });
        }

        private void RedeemPromoActivity_RedeemPromoFailure(object sender, TransactionDto e)
        {
            Application.Current.Dispatcher.Invoke(ShowFailure);
        }

        /// <summary>
        /// A result that arrives after the timeout finds no handler, since this screen is gone by
        /// then.
        /// </summary>
        private void DialogTimedOut(NotificationMessage<DialogTimeoutMessage> msg)
        {
            Application.Current.Dispatcher.Invoke(ShowFailure);
        }

        private void ShowFailure()
        {
            MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(
                new DialogWindowMessage { UserControlType = typeof(RedeemPromoCodeFailureControl) }, "RedeemPromoCodeFailure"));
        }
        #endregion
    }
}
