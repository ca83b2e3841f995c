/*
 * Listens on the MVVM Light messenger for dialog-timeout notifications while its view is loaded,
 * and answers one by sending a ReturnToAdminMenu dialog message with a null control type. The
 * loaded and unloaded commands register and unregister the handler, so timeouts raised while the
 * view is not shown are ignored.
 */
using Kiosk.Ui.Model;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using System.Windows.Input;
using System.Windows;
using NLog;

namespace Kiosk.Ui.ViewModel
{
    public class InvalidBarcodeViewModel : ViewModelBase
    {
        public InvalidBarcodeViewModel()
        {
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);
        }

        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }

        private void ViewUnloaded()
        {
            MessengerInstance.Unregister<NotificationMessage<DialogTimeoutMessage>>(this, DialogueTimedOut);
        }

        private void ViewLoaded()
        {
            MessengerInstance.Register<NotificationMessage<DialogTimeoutMessage>>(this, DialogueTimedOut);
        }

        public void DialogueTimedOut(NotificationMessage<DialogTimeoutMessage> msg)
        {
            // Runs the unregister and send synchronously on the UI thread, whichever thread raised
            // the timeout.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Unregistering first means the handler acts once per load, so a repeated timeout
                // sends no second message.
                MessengerInstance.Unregister<NotificationMessage<DialogTimeoutMessage>>(this, DialogueTimedOut);
                var dialogWindowMessage = new DialogWindowMessage() { UserControlType = null };
                MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(dialogWindowMessage, "ReturnToAdminMenu"));
            });
        }

    }
}
