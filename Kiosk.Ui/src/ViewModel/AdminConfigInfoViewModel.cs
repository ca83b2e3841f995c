/*
 * Backs a one-button information dialog. On load only the OK label is localized; InfoMessage shows
 * whatever a caller assigns. OK sends an "OK" dialog message with a null control type.
 */
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Model;
using LanguageService;

namespace Kiosk.Ui.ViewModel
{
    public class AdminConfigInfoViewModel : ViewModelBase
    {
        public ICommand OKCommand { get; private set; }
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }

        private string _infoMessage;
        private string _okText;

        /// <summary>
        /// Never set by this class, so the caller must assign it. Unloading does not clear it, so
        /// the text stays for the next showing.
        /// </summary>
        public string InfoMessage
        {
            get
            {
                return _infoMessage;
            }
            set
            {
                _infoMessage = value;
                RaisePropertyChanged("InfoMessage");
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

        private iLanguageService languageService;

        public AdminConfigInfoViewModel(iLanguageService lngSvc)
        {
            languageService = lngSvc;
            OKCommand = new RelayCommand(OK);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);
        }

        private void ViewLoaded()
        {
            OKText = languageService.GetValueToUpper("OK");
        }

        /// <summary>
        /// Nothing to release; InfoMessage and OKText keep their values.
        /// </summary>
        private void ViewUnloaded()
        {
        }

        /// <summary>
        /// Sends a dialog message with no control type, tagged with the "OK" token.
        /// </summary>
        private void OK()
        {
            Messenger.Default.Send(new NotificationMessage<DialogWindowMessage>(
                        new DialogWindowMessage { UserControlType = null }, "OK"));
        }
    }
}
