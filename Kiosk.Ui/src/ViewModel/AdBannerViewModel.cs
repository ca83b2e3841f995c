using Kiosk.Database;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using MiddlewareService;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace Kiosk.Ui.ViewModel
{
    /// <summary>
    /// View model banner for advertisements appearing on the home screen
    /// </summary>
    public class AdBannerViewModel : ViewModelBase
    {
        /// <summary>
        /// Shared by every instance of this view model, so log entries carry the class name rather
        /// than an instance.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private Button _adBannerContent;

        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }

        /// <summary>
        /// Max time in seconds that a banner can display
        /// </summary>
        private const int MAX_DISPLAY_TIME = 30;

        /// <summary>
        /// Time interval in miliseconds that the add content becomes transparent then becomes visible again
        /// </summary>
        private const int ANIMATION_DURATION = 2000;
        /// <summary>
        /// Replaced wholesale on each load, on unload and on a failed query; never null, so Any()
        /// and Count can be called without a check.
        /// </summary>
        private List<Advertisement> advertisements;
        /// <summary>
        /// Post-incremented on every banner shown; reset to zero once it reaches
        /// advertisements.Count.
        /// </summary>
        private int currentAdIndex;
        private iMiddlewareService middlewareService;
        private Timer delayTimer;
        private Storyboard story;




        /// <summary>
        /// The content that will display as a banner ad.  May be null.
        /// </summary>
        public Button AdBannerContent
        {
            get { return _adBannerContent; }
            set
            {
                _adBannerContent = value;
                RaisePropertyChanged("AdBannerContent");
            }
        }

        /// <summary>
        /// Construct the <see cref="AdBannerViewModel"/>
        /// </summary>
        /// <param name="middlewareService"></param>
        public AdBannerViewModel(iMiddlewareService middlewareService)
        {
            this.middlewareService = middlewareService;

            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);
            currentAdIndex = 0;

            advertisements = new List<Advertisement>();
            delayTimer = new Timer();
            // Five seconds between the end of one banner's animation cycle and the next banner;
            // AutoReset is off, so each tick needs an explicit Start from Story_Completed or from
            // an advertisement update.
            delayTimer.Interval = 5000;
            delayTimer.AutoReset = false;

            ((App)Application.Current).ServicesRestarted += AdBannerViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void AdBannerViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            this.middlewareService = ((App)Application.Current).MiddlewareService;
        }

        /// <summary>
        /// Runs when view is unloaded
        /// </summary>
        private void ViewUnloaded()
        {
            // Unsubscribing here keeps the middleware event from holding this view model alive and
            // firing after the view is gone.
            middlewareService.AdvertisementUpdate -= MiddlewareService_AdvertisementUpdate;
            advertisements = new List<Advertisement>();

            // The handler is removed before Stop, so a tick already queued finds no handler;
            // ViewLoaded adds it again, and without this removal a reload would add a second
            // handler.
            delayTimer.Elapsed -= DelayTimer_Elapsed;
            delayTimer.Stop();
        }

        /// <summary>
        /// Run on view loaded
        /// </summary>
        private void ViewLoaded()
        {
            //Register event handler for middleware update triggering a new Ad coming in
            middlewareService.AdvertisementUpdate += MiddlewareService_AdvertisementUpdate;

            // Ads must be loaded before GetNextBannerAd, which otherwise finds an empty list and
            // shows the logo.
            LoadBannerAds();

            //Delay timer is used to stall the display as to not hamper the view from loading at the starting page 
            delayTimer.Elapsed += DelayTimer_Elapsed;
            delayTimer.Start();
            // Shows the first banner at once; the timer started above then brings up the second
            // one after five seconds.
            GetNextBannerAd();


        }

        /// <summary>
        /// Event handler for middleware update, Reloads advertisements.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MiddlewareService_AdvertisementUpdate(object sender, EventArgs e)
        {
            // The list is replaced on the UI thread so the rotation, which also runs there, never
            // reads it in the middle of an assignment.
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                LoadBannerAds();
            }));

            // Restarts the rotation even if it stopped on an empty list; if an animation is still
            // running this adds a second tick.
            delayTimer.Start();
        }

        /// <summary>
        /// Shows the next banner ad on the UI thread when the delay timer elapses.
        /// </summary>
        private void DelayTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread, and WPF controls may
            // only be created on the dispatcher thread.
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                GetNextBannerAd();

            }));
        }

        /// <summary>
        /// Load the banner ads from the database
        /// </summary>
        private void LoadBannerAds()
        {
            try
            {
                using (EfDbContext _context = new EfDbContext())
                {
                    // Only marquee ads in their date window are kept; a null StartDate or EndDate
                    // leaves that side open. Including DataFile loads the image bytes before the
                    // context is disposed, so CreateBannerAd can read them afterwards without lazy
                    // loading.
                    advertisements = _context.Advertisements.Include("DataFile").Where(p => p.AdvertisementType == AdvertisementTypes.MarqueeImage
                                                                       && (p.StartDate == null || p.StartDate < DateTime.Now)
                                                                       && (p.EndDate == null || p.EndDate > DateTime.Now)).ToList();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An exception was thrown while attempting to load Advertisement marquee banners");
                // On a failed query the list is emptied, so the banner shows the logo instead of
                // stale ads.
                advertisements = new List<Advertisement>();
                

            }          

            
        }

        /// <summary>
        /// Gets the next avaialable banner ad and assigns it to the <see cref="AdBannerViewModel.AdBannerContent"/> property.  
        /// If no banner ads are available, it assigns the logo.
        /// </summary>
        private void GetNextBannerAd()
        {
            if (advertisements.Any())
            {
                // With three ads the index runs 0, 1, 2 and is reset when it reaches 3.
                if (currentAdIndex >= advertisements.Count)
                {
                    currentAdIndex = 0;
                }

                Advertisement currentAdvertisement = advertisements.ElementAtOrDefault(currentAdIndex++);

                CreateBannerAd(currentAdvertisement);

            }
            else
            {
                CreateBannerAd();
                // With nothing to rotate the timer stops; an advertisement update is the only
                // thing that starts it again.
                delayTimer.Stop();
            }

        }

        /// <summary>
        /// Creates a banner from the <see cref="Advertisement"/> and assigns it to the <see cref="AdBannerViewModel.AdBannerContent"/> property.  If the advertisement is null, it assigns the logo.
        /// </summary>
        /// <param name="currentAdvertisement"></param>
        private void CreateBannerAd(Advertisement currentAdvertisement = null)
        {
            try
            {
                // A new Button is built for every banner, so the storyboard always animates a
                // fresh element and the old one is left to be collected.
                this.AdBannerContent = new Button();
                AdBannerContent.Style = Application.Current.FindResource("DefaultButton") as Style;
                AdBannerContent.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
                AdBannerContent.VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch;
                AdBannerContent.Background = new SolidColorBrush() { Color = Colors.Transparent };
                AdBannerContent.BorderBrush = new SolidColorBrush() { Color = Colors.Transparent };


                if (currentAdvertisement != null)
                {
                    try
                    {
                        BitmapImage bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        // The bytes are copied into a stream the bitmap keeps, because the
                        // entity's buffer is wrapped in a stream that is disposed before the
                        // bitmap is used.
                        bitmap.StreamSource = new MemoryStream();

                        using (MemoryStream ms = new MemoryStream(currentAdvertisement.DataFile.Data))
                        {
                            ms.CopyTo(bitmap.StreamSource);
                            // The copy leaves the position at the end; without the rewind EndInit
                            // would read nothing.
                            bitmap.StreamSource.Seek(0, SeekOrigin.Begin);
                        }
                        bitmap.EndInit();
                        // Freezing lets the image be shared across threads and stops it from
                        // changing after it has loaded.
                        bitmap.Freeze();

                        AdBannerContent.Content = new System.Windows.Controls.Image()
                        {
                            Source = bitmap,
                            Stretch = Stretch.Uniform
                        };
                    }
                    catch (Exception efe)
                    {
                        // A corrupt or missing image shows the logo in that slot, and the rotation
                        // carries on.
                        logger.Error(efe, "An exception was thrown while attempting to load Advertisement banner");
                        AdBannerContent.Content = new System.Windows.Controls.Image
                        {
                            Source = (ImageSource)Application.Current.FindResource("LogoImage")
                        };
                    }
                }
                else
                {
                    AdBannerContent.Content = new System.Windows.Controls.Image
                    {
                        Source = (ImageSource)Application.Current.FindResource("LogoImage")
                    };
                }



                story = new Storyboard();


                TimeSpan duration = TimeSpan.FromMilliseconds(ANIMATION_DURATION);
                // Opacity runs from 0 when there are ads to fade between. With none, both
                // animations stay at 1, so the logo is never hidden.
                var startLocation = advertisements.Count > 0 ? 0.0 : 1.0; //if there are no advertisements, then the start location is 1.  
                // This animation raises opacity from startLocation to full over
                // two seconds.
                DoubleAnimation fadeIn = new DoubleAnimation { From = startLocation, To = 1.0, Duration = new Duration(duration) };
                // Lowers opacity back to startLocation; its BeginTime of 30 seconds makes one
                // cycle last 32 seconds.
                DoubleAnimation fadeOut = new DoubleAnimation { From = 1.0, To = startLocation, Duration = new Duration(duration) };
                //start the fade out after a MAX_DISPLAY_TIME.
                fadeOut.BeginTime = TimeSpan.FromSeconds(MAX_DISPLAY_TIME);

                //fade in
                Storyboard.SetTarget(fadeIn, AdBannerContent);
                Storyboard.SetTargetProperty(fadeIn, new PropertyPath(UIElement.OpacityProperty));
                story.Children.Add(fadeIn);
                // The first Begin runs the storyboard with only the fade-up in it; the second
                // Begin below restarts it with both animations, so the fade-up plays from the
                // start again.
                story.Begin((FrameworkElement)AdBannerContent);

                //fade out
                Storyboard.SetTarget(fadeOut, AdBannerContent);
                Storyboard.SetTargetProperty(fadeOut, new PropertyPath(UIElement.OpacityProperty));
                story.Children.Add(fadeOut);
                // Completed fires once after the fade-down ends, about 32 seconds after Begin, and
                // that starts the five-second delay to the next banner.
                story.Completed += Story_Completed;

                story.Begin((FrameworkElement)AdBannerContent);

            }
            catch(Exception e)
            {
                logger.Error(e, "An exception was thrown while attempting to load banner ad");
                if (story != null)
                {
                    // Detaching the handler keeps a half-built storyboard from also starting the
                    // timer; the code below starts the timer itself when ads remain.
                    story.Completed -= Story_Completed;
                }
                if (advertisements.Any())
                {
                    delayTimer.Start();
                }

                return;

            }
        }

        private void Story_Completed(object sender, EventArgs e)
        {
            // Detaching makes sure each storyboard starts the timer only once.
            story.Completed -= Story_Completed;
            if (advertisements.Any())
            {
                delayTimer.Start();
            }
        }


    }
}
