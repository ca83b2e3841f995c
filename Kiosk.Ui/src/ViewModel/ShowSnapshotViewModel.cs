/*
 * Backs the screen shown after a sale is cancelled, which displays a snapshot image with localized
 * messages. The caller supplies the image through SetImageBrush and sets SnapshotGuid and
 * CancelledSale before the view loads. The load plays an audio alert when the cancel-alert setting
 * is on, fills the captions and creates a "ShoppingCartCancelled" event message carrying the sale
 * and the snapshot id. Unloading clears all three inputs. OK sends a "CloseSnapshot" dialog
 * message and then resets the session's activities.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Model;
using LanguageService;
using NLog;
using SessionService;
using System;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ConfigurationService;
using Kiosk.Database;
using System.Windows;

namespace Kiosk.Ui.ViewModel
{
    public class ShowSnapshotViewModel : ViewModelBase
    {
        private ImageBrush _snapShotImage;
        private string _transactionCanceledText;
        private string _messageText;
        private string _thankYouText;
        private string _okText;

        private iSessionService sessionService;
        private iLanguageService languageService;
        private iConfigurationService configurationService;

        public ICommand OkCommand { get; set; }
        public ICommand ViewLoadedCommand { get; private set; }

        public ICommand ViewUnloadedCommand { get; private set; }

        public ImageBrush SnapShotImage
        {
            get { return _snapShotImage; }
            set { _snapShotImage = value; RaisePropertyChanged("SnapShotImage"); }
        }

        public string TransactionCanceledText
        {
            get { return _transactionCanceledText; }
            set { _transactionCanceledText = value; RaisePropertyChanged("TransactionCanceledText"); }
        }

        public string MessageText
        {
            get { return _messageText; }
            set { _messageText = value; RaisePropertyChanged("MessageText"); }
        }

        public string ThankYouText
        {
            get { return _thankYouText; }
            set { _thankYouText = value; RaisePropertyChanged("ThankYouText"); }
        }

        public string OKText
        {
            get { return _okText; }
            set { _okText = value; RaisePropertyChanged("OKText"); }
        }

        /// <summary>
        /// Both are read by ViewLoaded and cleared by ViewUnloaded, so they must be set again
        /// before each showing.
        /// </summary>
        public string SnapshotGuid { get; set; }
        public Sale CancelledSale { get; set; }

        /// <summary>
        /// This NLog logger is used only to record a failed audio alert.
        /// </summary>
        private Logger logger = LogManager.GetCurrentClassLogger();

        public ShowSnapshotViewModel(iSessionService sessionService, iLanguageService languageService, iConfigurationService configurationService)
        {
            this.sessionService = sessionService;
            this.languageService = languageService;
            this.configurationService = configurationService;

            OkCommand = new RelayCommand(OK);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);

            ((App)Application.Current).ServicesRestarted += ShowSnapshotViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void ShowSnapshotViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            this.sessionService = ((App)Application.Current).SessionService;
        }

        private void ViewLoaded()
        {
            // Only the audio alert is guarded: a playback failure is logged, and the captions and
            // event message still follow.
            try
            {
                if(configurationService.GetValue(SettingNames.CREDITHANDLER_CANCELATIONAUDIOALERT, true))
                {
                    // Dispatcher.Invoke runs the open and play on the UI thread and waits for
                    // them; the sound path is relative to the application.
                    System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        var app = (App)Application.Current;
                        app.MediaPlayer.Open(new Uri("Sounds/TransactionCanceled.wav", UriKind.Relative));
                        app.MediaPlayer.Play();
                    }));
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An exception occurred while playing cancelation audio alert");
            }

            TransactionCanceledText = languageService.GetValueToUpper("TRANSACTION_CANCELLED");
            MessageText = languageService.GetValueToUpper("TRANSACTION_CANCELLED_MESSAGE");
            ThankYouText = languageService.GetValueToUpper("THANK_YOU");
            OKText = languageService.GetValueToUpper("OK");

            // The event takes CancelledSale and SnapshotGuid as they stand at load time, so both
            // need to be set before the view appears.
            MessageExtension.CreateNew(MessageTypes.Events, string.Empty, "ShoppingCartCancelled", null, CancelledSale, SnapshotGuid);
        }

        private void ViewUnloaded()
        {
            // Clearing the brush drops this view model's reference to the bitmap between showings.
            SnapShotImage = null;
            CancelledSale = null;
            SnapshotGuid = string.Empty;
        }

        public void SetImageBrush(BitmapImage bmp)
        {
            // Each call wraps the bitmap in a new brush, and assigning it raises SnapShotImage's
            // change notification.
            ImageBrush brush = new ImageBrush();
            brush.ImageSource = bmp;
            SnapShotImage = brush;
        }

        public void OK()
        {
            MessengerInstance.Send(
                new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage(),
                "CloseSnapshot"));

            // The MVVM Light messenger delivers Send synchronously, so the close handlers run
            // before the session activities are reset.
            sessionService.ResetActivities();
        }
    }
}
