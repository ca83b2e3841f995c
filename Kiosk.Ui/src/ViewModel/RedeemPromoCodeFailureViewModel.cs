/*
 * Backs the screen shown when a promo code cannot be redeemed. Its failure and back-button
 * captions are filled in upper case from the language service each time the view loads. The back
 * command asks, through the messenger under the RedeemPromoCode token, for RedeemPromoCodeControl
 * to be shown again.
 */
using System.Windows;
using System.Windows.Input;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Model;
using Kiosk.Ui.View;
using LanguageService;

namespace Kiosk.Ui.ViewModel
{
    public class RedeemPromoCodeFailureViewModel : ViewModelBase
    {
        #region Private Members
        private string _redeemCodeFailureText;
        private string _backText;
        private iLanguageService languageService;
        #endregion

        #region Public Comands
        public ICommand BackCommand { get; set; }
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }
        #endregion

        #region Public Properties
        public string RedeemCodeFailureText
        {
            get
            {
                return _redeemCodeFailureText;
            }

            set
            {
                _redeemCodeFailureText = value;
                RaisePropertyChanged("RedeemCodeFailureText");
            }
        }

        public string BackText
        {
            get { return _backText; }

            set
            {
                _backText = value;
                RaisePropertyChanged("BackText");
            }
        }
        #endregion

        public RedeemPromoCodeFailureViewModel(iLanguageService lngSvc)
        {
            languageService = lngSvc;
            BackCommand = new RelayCommand(Back);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);
            
        }

        /// <summary>
        /// Text is fetched on load rather than in the constructor, so each showing uses what the
        /// language service returns at that moment.
        /// </summary>
        private void ViewLoaded()
        {
            RedeemCodeFailureText = languageService.GetValueToUpper("REDEEM_PROMO_CODE_FAILURE");            
            BackText = languageService.GetValueToUpper("BACK");
        }

        /// <summary>
        /// Left empty; the unload command binds here, but this screen holds no subscriptions to
        /// release.
        /// </summary>
        private void ViewUnloaded()
        {

        }

        /// <summary>
        /// No DialogTimeout is set on this request, so the message carries only the control type
        /// and the token.
        /// </summary>
        private void Back()
        {
            // Show redeem promo code
            MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>
                (new DialogWindowMessage()
                {                    
                    UserControlType = typeof(RedeemPromoCodeControl)
                },

                    "RedeemPromoCode"

                    ));
        }

    }
}
