/*
 * Backs the screen shown when adding cash fails. Each view load fills its two captions from
 * language keys. Its cancel command hands control to the session's stored-value activity by
 * calling GetInfo(true) on the UI thread. The constructor subscribes to the application's
 * ServicesRestarted event, so Cancel uses the replaced session service after a restart, while the
 * language service stays as given.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Kiosk.Ui.Activities;
using LanguageService;
using SessionService;
using System;
using System.Windows.Input;
using System.Windows;

namespace Kiosk.Ui.ViewModel
{
    public class AddCashFailureViewModel : ViewModelBase
    {
        private String addCashFailureText;
        private string _cancelText;

        private iSessionService sessionService;
        private iLanguageService languageService;

        public ICommand CancelCommand { get; private set; }
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }


		public String AddCashFailureText
        {
            get { return addCashFailureText; }
            set { addCashFailureText = value; RaisePropertyChanged("AddCashFailureText"); }
        }

        public string CancelText
        {
            get { return _cancelText; }
            set { _cancelText = value; RaisePropertyChanged("CancelText"); }
        }

        public AddCashFailureViewModel(iSessionService sessionService, iLanguageService lngSvc)
        {
            this.sessionService = sessionService;
            languageService = lngSvc;

            // The command parameter only fits RelayCommand<Object>; Cancel ignores it.
            CancelCommand = new RelayCommand<Object>(Cancel);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);

            ((App)Application.Current).ServicesRestarted += AddCashFailureViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void AddCashFailureViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            this.sessionService = ((App)Application.Current).SessionService;
        }

        private void ViewLoaded()
        {
            // Captions are read on every load rather than once in the constructor, so each showing
            // takes the values the language service returns at that time.
            AddCashFailureText = languageService.GetValueToUpper("ADD_CASH_FAILURE");
            CancelText = languageService.GetValueToUpper("CANCEL");
        }

        private void ViewUnloaded()
        {
        }

        private void Cancel(Object obj)
        {
            // Dispatcher.Invoke runs the lambda synchronously on the UI thread, so the activity
            // lookup and the GetInfo call finish before Cancel returns.
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                iStoredValueActivity sva = sessionService.GetActivity<iStoredValueActivity>(true);
                sva.GetInfo(true);
            }));
        }
    }
}
