/*
 * Runs the fingerprint scan screen: on load it fetches the fingerprint activity from the session
 * service, subscribes to its scanned and invalid events and to dialog timeout messages, then
 * starts the scan. A successful scan sends a "FingerprintScanned" window message, while an invalid
 * print or a timeout hands FingerprintRoute to FingerprintScanInvalidViewModel and opens
 * FingerprintScanInvalidControl for 2000 ms. FingerprintRoute must be set before load, as
 * FingerprintIdentityViewModel.StartScan does, and unload undoes the subscriptions made on load.
 */
namespace Kiosk.Ui.ViewModel
{
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.CommandWpf;
    using GalaSoft.MvvmLight.Ioc;
    using GalaSoft.MvvmLight.Messaging;
    using Kiosk.Ui.Model;
    using Kiosk.Ui.View;
    using SessionService;
    using System;
    using System.Windows;
    using System.Windows.Input;

    /// <summary>
    /// The view model for the fingerprint scan dialogue
    /// </summary>
    public class FingerprintScanViewModel : ViewModelBase
    {
        /// <summary>
        /// Set only in ViewLoaded; ViewUnloaded dereferences it, so an unload with no earlier load
        /// throws NullReferenceException.
        /// </summary>
        private iFingerprintActivity fingerprintActivity;

        private readonly iSessionService sessionService;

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
        /// Initializes a new instance of the FingerprintScanViewModel class.
        /// </summary>
        /// <param name="sessionService">iSessionService</param>
        public FingerprintScanViewModel(iSessionService sessionService)
        {
            this.sessionService = sessionService;
            this.ViewLoadedCommand = new RelayCommand(this.ViewLoaded);
            this.ViewUnloadedCommand = new RelayCommand(this.ViewUnloaded);
        }

        /// <summary>
        /// Detaches what ViewLoaded attached, so a late scan result or timeout cannot navigate away
        /// from a screen that is already closed.
        /// </summary>
        private void ViewUnloaded()
        {
            this.fingerprintActivity.FingerprintScanned -= this.FingerprintActivity_FingerprintScanned;
            this.fingerprintActivity.InvalidFingerprint -= this.FingerprintActivity_InvalidFingerprint;
            this.MessengerInstance.Unregister<NotificationMessage<DialogTimeoutMessage>>(this, this.DialogueTimedOut);
        }

        private void ViewLoaded()
        {
            this.fingerprintActivity = this.sessionService.GetActivity<iFingerprintActivity>(true);
            // The handlers and the messenger registration are attached before ScanFingerprint is
            // called, so a result or timeout arriving right after the scan starts has a listener.
            this.fingerprintActivity.FingerprintScanned += this.FingerprintActivity_FingerprintScanned;
            this.fingerprintActivity.InvalidFingerprint += this.FingerprintActivity_InvalidFingerprint;
            this.MessengerInstance.Register<NotificationMessage<DialogTimeoutMessage>>(this, this.DialogueTimedOut);
            this.fingerprintActivity.ScanFingerprint();
        }

        private void FingerprintActivity_InvalidFingerprint(object sender, EventArgs e)
        {
            // Dispatcher.Invoke runs the navigation on the UI thread and blocks the thread that
            // raised the event until the message is sent.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // SimpleIoc returns the same registered instance, so this sets the route that the
                // invalid view model's own timeout handler later reads to choose InvalidControl.
                SimpleIoc.Default.GetInstance<FingerprintScanInvalidViewModel>().FingerprintRoute = this.FingerprintRoute;
                this.MessengerInstance.Send(
                    new NotificationMessage<DialogWindowMessage>(
                        new DialogWindowMessage
                        {
                            UserControlType = typeof(FingerprintScanInvalidControl),
                            DialogTimeout = new DialogTimeoutMessage { Timeout = 2000 }
                        },
                        "ReturnControl"));
            });
        }

        private void FingerprintActivity_FingerprintScanned(object sender, EventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Carries no control type; choosing the next screen is left to whoever handles the
                // "FingerprintScanned" notification.
                this.MessengerInstance.Send(
                    new NotificationMessage<DialogWindowMessage>(
                        new DialogWindowMessage(),
                        "FingerprintScanned"));
            });
        }

        /// <summary>
        /// A dialog timeout is handled exactly like an invalid print: the same route hand-off and
        /// the same 2000 ms invalid-scan screen.
        /// </summary>
        private void DialogueTimedOut(NotificationMessage<DialogTimeoutMessage> msg)
        {
            Application .Current.Dispatcher.Invoke(() =>
            {
                SimpleIoc.Default.GetInstance<FingerprintScanInvalidViewModel>().FingerprintRoute = this.FingerprintRoute;
                this.MessengerInstance.Send(
                    new NotificationMessage<DialogWindowMessage>(
                        new DialogWindowMessage
                        {
                            UserControlType = typeof(FingerprintScanInvalidControl),
                            DialogTimeout = new DialogTimeoutMessage { Timeout = 2000 }
                        },
                        "ReturnControl"));
            });
        }
    }
}
