/*
 * Backs the screen that confirms a redeemed promo code and the credit it added. The amount arrives
 * through SetRedeemedCredit, which stores it and formats the message. Loading the view fetches the
 * stored-value activity from the session and formats the message again from the stored amount, so
 * the text is right whether the amount is set before or after load. The OK command asks that
 * activity for its info, so it relies on the view having loaded first.
 */
using System.Windows;
using System.Windows.Input;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Kiosk.Ui.Activities;
using Kiosk.Ui.Model;
using LanguageService;
using SessionService;
using System;

namespace Kiosk.Ui.ViewModel
{
    public class RedeemPromoCodeSuccessViewModel : ViewModelBase
    {
        #region Properties
        public ICommand OkCommand { get; }
        private string redeemPromoCodeSuccessText;
        private string _okText;
        /// <summary>
        /// Holds the last amount given to SetRedeemedCredit; it is zero until then, so a load
        /// before any call shows a currency-formatted zero.
        /// </summary>
        private decimal RedeemedCredit;
        /// <summary>
        /// Fetched anew on each load, so after a services restart the next load takes it from the
        /// replacement session.
        /// </summary>
        private iStoredValueActivity StoredValueActivity;
        private iSessionService sessionService;
        private iLanguageService languageService;
        #endregion

        #region Public Comands
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }
        #endregion

        #region Public Properties
        public string RedeemPromoCodeSuccessText
        {
            get { return redeemPromoCodeSuccessText; }
            set
            {
                redeemPromoCodeSuccessText = value;
                RaisePropertyChanged("RedeemPromoCodeSuccessText");
            }
        }

        public string OKText
        {
            get
            {
                return _okText;
            }

            set
            {
                _okText = value;
                RaisePropertyChanged("OKText");
            }
        }
        #endregion

        public RedeemPromoCodeSuccessViewModel(iSessionService session, iLanguageService lngSvc)
        {
            sessionService = session;
            languageService = lngSvc;
            OkCommand = new RelayCommand<object>(Ok);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);

            ((App)Application.Current).ServicesRestarted += RedeemPromoCodeSuccessViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void RedeemPromoCodeSuccessViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            this.sessionService = ((App)Application.Current).SessionService;
        }

        private void ViewLoaded()
        {
            StoredValueActivity = sessionService.GetActivity<iStoredValueActivity>(true);
            // The "c" format uses the current culture's currency; for example, 5m under en-US
            // becomes $5.00, which fills the first placeholder of the localized template.
            RedeemPromoCodeSuccessText = string.Format(languageService.GetValueToUpper("REDEEM_PROMO_CODE_SUCCESS"),
                                                       RedeemedCredit.ToString("c"));
            OKText = languageService.GetValueToUpper("OK");
        }


        private void ViewUnloaded()
        {

        }

        /// <summary>
        /// Can be called before or after the view loads; the stored value is reused by the next
        /// ViewLoaded, which formats the same text again.
        /// </summary>
        public void SetRedeemedCredit(decimal redeemedCredit)
        {
            RedeemedCredit = redeemedCredit;
            RedeemPromoCodeSuccessText = string.Format(languageService.GetValueToUpper("REDEEM_PROMO_CODE_SUCCESS"),
                                                       redeemedCredit.ToString("c"));
        }

        /// <summary>
        /// The command parameter is ignored; the call passes true to GetInfo on the activity
        /// fetched at load.
        /// </summary>
        private void Ok(object obj)
        {
            StoredValueActivity.GetInfo(true);
        }
    }
}
