using ConfigurationService;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Kiosk.Database;
using LanguageService;
using MiddlewareService;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Kiosk.Ui.ViewModel
{
    /// <summary>
    /// Screen saver: plays the screen-saver advertisements from the database one after another
    /// (an image for a while, a video to its end), or shows the logo when there are none. The
    /// list is reloaded when the middleware pulls new advertisements. The main view leaves the
    /// screen saver on any touch.
    /// </summary>
    public class ScreenSaverViewModel : ViewModelBase
    {
        #region Private Variables
        /// <summary>
        /// How long one image advertisement stays on screen, in milliseconds.
        /// </summary>
        private const int IMAGE_DISPLAY_TIME = 10000;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private double _actualHeight;
        private double _actualWidth;
        private ImageSource _currentImage;
        private Uri _currentVideo;
        private Visibility _imageVisibility;
        private Visibility _videoVisibility;
        private string _screenSaverText;
        private List<Advertisement> advertisements;
        private int currentAdIndex;
        private Timer displayTimer;
        private iMiddlewareService middlewareService;
        private iLanguageService languageService;
        private iConfigurationService configuration;
        #endregion

        #region Public Properties
        public ICommand VideoEndedCommand { get; private set; }
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }

        /// <summary>
        /// The rendered size of the screen saver; set by the control once it has loaded.
        /// </summary>
        public double ActualHeight
        {
            get { return _actualHeight; }
            set { _actualHeight = value; RaisePropertyChanged("ActualHeight"); }
        }

        public double ActualWidth
        {
            get { return _actualWidth; }
            set { _actualWidth = value; RaisePropertyChanged("ActualWidth"); }
        }

        public ImageSource CurrentImage
        {
            get { return _currentImage; }
            set { _currentImage = value; RaisePropertyChanged("CurrentImage"); }
        }

        public Uri CurrentVideo
        {
            get { return _currentVideo; }
            set { _currentVideo = value; RaisePropertyChanged("CurrentVideo"); }
        }

        public Visibility ImageVisibility
        {
            get { return _imageVisibility; }
            set { _imageVisibility = value; RaisePropertyChanged("ImageVisibility"); }
        }

        public Visibility VideoVisibility
        {
            get { return _videoVisibility; }
            set { _videoVisibility = value; RaisePropertyChanged("VideoVisibility"); }
        }

        public string ScreenSaverText
        {
            get { return _screenSaverText; }
            set { _screenSaverText = value; RaisePropertyChanged("ScreenSaverText"); }
        }
        #endregion

        #region Constructor
        public ScreenSaverViewModel(iMiddlewareService middlewareService, iLanguageService lngSvc, iConfigurationService configuration)
        {
            this.middlewareService = middlewareService;
            this.languageService = lngSvc;
            this.configuration = configuration;
            advertisements = new List<Advertisement>();
            displayTimer = new Timer(IMAGE_DISPLAY_TIME);
            // One tick per image; ShowNextAdvertisement starts the timer again for the next one.
            displayTimer.AutoReset = false;
            VideoEndedCommand = new RelayCommand(ShowNextAdvertisement);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);

            ((App)Application.Current).ServicesRestarted += ScreenSaverViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void ScreenSaverViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            this.middlewareService = ((App)Application.Current).MiddlewareService;
        }
        #endregion

        #region Private Methods
        private void ViewLoaded()
        {
            ScreenSaverText = languageService.GetValueToUpper("SCREEN_SAVER_MESSAGE");

            middlewareService.AdvertisementUpdate += MiddlewareService_AdvertisementUpdate;
            displayTimer.Elapsed += DisplayTimer_Elapsed;

            LoadAdvertisements();
            currentAdIndex = 0;
            ShowNextAdvertisement();
        }

        private void ViewUnloaded()
        {
            middlewareService.AdvertisementUpdate -= MiddlewareService_AdvertisementUpdate;
            displayTimer.Elapsed -= DisplayTimer_Elapsed;
            displayTimer.Stop();
            CurrentVideo = null;
        }

        private void MiddlewareService_AdvertisementUpdate(object sender, EventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                LoadAdvertisements();
                ShowNextAdvertisement();
            });
        }

        private void DisplayTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(ShowNextAdvertisement);
        }

        private void LoadAdvertisements()
        {
            try
            {
                using (EfDbContext context = new EfDbContext())
                {
                    advertisements = context.Advertisements.Include("DataFile")
                        .Where(p => (p.AdvertisementType == AdvertisementTypes.Screensaver || p.ScreenSaver)
                                    && (p.StartDate == null || p.StartDate < DateTime.Now)
                                    && (p.EndDate == null || p.EndDate > DateTime.Now))
                        .ToList()
                        .Where(p => p.DataFile?.Data != null)
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "ScreenSaverViewModel - An exception was thrown while loading the screen saver advertisements");
                advertisements = new List<Advertisement>();
            }
        }

        /// <summary>
        /// Shows the next advertisement, or the logo when there is none. An advertisement whose
        /// data is not an image is played as a video, and the next one follows when it ends.
        /// </summary>
        private void ShowNextAdvertisement()
        {
            displayTimer.Stop();

            if (!advertisements.Any())
            {
                ShowImage(Application.Current.TryFindResource("LogoImage") as ImageSource);
                return;
            }

            if (currentAdIndex >= advertisements.Count)
            {
                currentAdIndex = 0;
            }

            Advertisement advertisement = advertisements[currentAdIndex++];
            BitmapImage image = ToImage(advertisement.DataFile.Data);
            if (image != null)
            {
                ShowImage(image);
                displayTimer.Start();
            }
            else
            {
                ShowVideo(advertisement);
            }
        }

        private void ShowImage(ImageSource image)
        {
            CurrentVideo = null;
            VideoVisibility = Visibility.Collapsed;
            CurrentImage = image;
            ImageVisibility = Visibility.Visible;
        }

        /// <summary>
        /// The media element plays from a file, so the video is written to the temp folder once.
        /// </summary>
        private void ShowVideo(Advertisement advertisement)
        {
            try
            {
                string path = Path.Combine(Path.GetTempPath(), "ScreenSaver_" + advertisement.DataFileGuid + ".mp4");
                if (!File.Exists(path))
                {
                    File.WriteAllBytes(path, advertisement.DataFile.Data);
                }

                ImageVisibility = Visibility.Collapsed;
                // Cleared first, so the same video set again starts over.
                CurrentVideo = null;
                CurrentVideo = new Uri(path);
                VideoVisibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "ScreenSaverViewModel - An exception was thrown while playing advertisement " + advertisement.Id);
                ShowImage(Application.Current.TryFindResource("LogoImage") as ImageSource);
                displayTimer.Start();
            }
        }

        /// <summary>
        /// Returns null when the data is not an image.
        /// </summary>
        private BitmapImage ToImage(byte[] data)
        {
            try
            {
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.StreamSource = new MemoryStream(data);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
            catch (Exception)
            {
                return null;
            }
        }
        #endregion
    }
}
