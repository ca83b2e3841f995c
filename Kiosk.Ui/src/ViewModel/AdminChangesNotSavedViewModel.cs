/*
 * Backs the confirmation dialog shown when admin configuration changes have not been saved. A
 * caller sets NextMenu to the menu control type to move to. OK sends a "NextMenu" administrative
 * menu message carrying that type, while Cancel sends a "Cancel" dialog message with no control
 * type. Labels are localized each time the view loads, and unloading clears NextMenu.
 */
using System;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Model;
using LanguageService;

namespace Kiosk.Ui.ViewModel
{
    public class AdminChangesNotSavedViewModel : ViewModelBase
    {
        public ICommand OKCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }

        /// <summary>
        /// Must be assigned before OK is pressed. If it is null, for example after an unload, the
        /// "NextMenu" message carries a null control type.
        /// </summary>
        public Type NextMenu { get; set; }

        private string _configNotSavedText;
        private string _okText;
        private string _cancelText;

        public string ConfigNotSavedText
        {
            get
            {
                return _configNotSavedText;
            }
            set
            {
                _configNotSavedText = value;
                RaisePropertyChanged("ConfigNotSavedText");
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

        public string CancelText
        {
            get
            {
                return _cancelText;
            }
            set
            {
                _cancelText = value;
                RaisePropertyChanged("CancelText");
            }
        }

        private iLanguageService languageService;

        public AdminChangesNotSavedViewModel(iLanguageService lngSvc)
        {
            languageService = lngSvc;
            OKCommand = new RelayCommand(OK);
            CancelCommand = new RelayCommand(Cancel);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);
        }

        private void ViewLoaded()
        {
            ConfigNotSavedText = languageService.GetValueToUpper("CONFIGURATION_CHANGES_NOT_SAVED");
            OKText = languageService.GetValueToUpper("OK");
            CancelText = languageService.GetValueToUpper("CANCEL");
        }

        private void ViewUnloaded()
        {
            // Clears the destination so a later showing of this dialog cannot send a menu type
            // left over from an earlier one.
            NextMenu = null;
        }

        /// <summary>
        /// Sends the stored NextMenu type as it stands.
        /// </summary>
        private void OK()
        {
            Messenger.Default.Send(new NotificationMessage<AdministrativeMenuMessage>(
                        new AdministrativeMenuMessage { UserControlType = NextMenu }, "NextMenu"));
        }

        /// <summary>
        /// Sends a null control type under the "Cancel" token and leaves NextMenu unchanged until
        /// the view unloads.
        /// </summary>
        private void Cancel()
        {
            Messenger.Default.Send(new NotificationMessage<DialogWindowMessage>(
                        new DialogWindowMessage { UserControlType = null }, "Cancel"));
        }
    }
}
