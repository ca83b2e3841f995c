namespace Kiosk.Ui.ViewModel
{
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Command;
    using GalaSoft.MvvmLight.Messaging;
    using Kiosk.Ui.Model;
    using Kiosk.Ui.View;
    using System.Windows;
    using System.Windows.Input;

    /// <summary>
    /// The view model for the fingerprint scan invalid dialogue
    /// </summary>
    public class FingerprintScanInvalidViewModel : ViewModelBase
    {
        /// <summary>
        /// Gets or sets the ViewLoadedCommand
        /// </summary>
        public ICommand ViewLoadedCommand { get; private set; }

        /// <summary>
        /// Gets or sets the ViewUnloadedCommand
        /// </summary>
        public ICommand ViewUnloadedCommand { get; private set; }

        /// <summary>
        /// Gets or sets the FingerprintRoute
        /// </summary>
        public FingerprintRoute FingerprintRoute { get; set; }

        /// <summary>
        /// Initializes a new instance of the FingerprintScanInvalidViewModel class.
        /// </summary>
        public FingerprintScanInvalidViewModel()
        {
            this.ViewLoadedCommand = new RelayCommand(this.ViewLoaded);
            this.ViewUnloadedCommand = new RelayCommand(this.ViewUnloaded);
        }

        private void ViewUnloaded()
        {
            this.MessengerInstance.Unregister<NotificationMessage<DialogTimeoutMessage>>(this, this.DialogueTimedOut);
        }

        private void ViewLoaded()
        {
            // The timeout handler is registered only while the view is loaded, so a timeout fires
            // the return only while this error screen is showing.
            this.MessengerInstance.Register<NotificationMessage<DialogTimeoutMessage>>(this, this.DialogueTimedOut);
        }

        /// <summary>
        /// When the short error screen times out, the customer is sent back to the route's
        /// InvalidControl; FingerprintRoute must have been set before this screen was shown.
        /// </summary>
        private void DialogueTimedOut(NotificationMessage<DialogTimeoutMessage> msg)
        {
            // Messenger callbacks can arrive off the UI thread, so the navigation message is sent
            // through the dispatcher.
            Application.Current.Dispatcher.Invoke(() =>
            {
                this.MessengerInstance.Send(
                    new NotificationMessage<DialogWindowMessage>(
                        new DialogWindowMessage { UserControlType = this.FingerprintRoute.InvalidControl },
                        "ReturnControl"));
            });
        }
    }
}
