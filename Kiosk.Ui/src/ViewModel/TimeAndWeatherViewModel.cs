/*
 * Drives the header clock, weather display and language selector, and counts taps that open the
 * operator login. A 1000 ms System.Timers.Timer runs only while the view is loaded. On each tick
 * it rewrites the clock text, reads the middleware's weather, shows a rounded temperature and, for
 * known icon codes, switches the weather image. A second 5000 ms timer bounds a tap window: five
 * taps within it open the admin login dialog. Language changes go through the language service,
 * are broadcast to other view models, and are reflected in the button colors and the language
 * column's visibility.
 */
using ConfigurationService;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Helpers;
using Kiosk.Ui.Model;
using Kiosk.Ui.View;
using LanguageService;
using MiddlewareService;
using NLog;
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Kiosk.Ui.ViewModel
{
    public class TimeAndWeatherViewModel : ViewModelBase
    {
        #region Fields
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private string currentTime;
        private string currentDate;
        private string currentTemp;
        private string _languageText;
        private Uri _weatherImage;
        private SolidColorBrush _enColor;
        private SolidColorBrush _frColor;
        private SolidColorBrush _esColor;
        private GridLength _multiLanguageGridLength;

        // Interfaces
        private iLanguageService languageService;
        private iConfigurationService configurationService;
        #endregion

        #region Commands
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }
        public ICommand OpMenuLoginCommand { get; private set; }
        public ICommand ChangeLanguageCommand { get; private set; }
        #endregion

        #region Properties
        public string CurrentTime
        {
            get
            {
                return currentTime;
            }

            set
            {
                currentTime = value;
                RaisePropertyChanged("CurrentTime");
            }
        }
        public string CurrentDate
        {
            get
            {
                return currentDate;
            }

            set
            {
                currentDate = value;
                RaisePropertyChanged("CurrentDate");
            }
        }
        public string CurrentTemp
        {
            get
            {
                return currentTemp;
            }

            set
            {
                currentTemp = value;
                RaisePropertyChanged("CurrentTemp");
            }
        }

        public string LanguageText
        {
            get { return _languageText; }
            set
            {
                _languageText = value;
                RaisePropertyChanged("LanguageText");
            }
        }

        public Uri WeatherImage
        {
            get { return _weatherImage; }
            set
            {
                _weatherImage = value;
                RaisePropertyChanged("WeatherImage");
            }
        }

        public SolidColorBrush ENColor
        {
            get { return _enColor; }
            set
            {
                _enColor = value;
                RaisePropertyChanged("ENColor");
            }
        }

        public SolidColorBrush FRColor
        {
            get { return _frColor; }
            set
            {
                _frColor = value;
                RaisePropertyChanged("FRColor");
            }
        }


        public SolidColorBrush ESColor
        {
            get { return _esColor; }
            set
            {
                _esColor = value;
                RaisePropertyChanged("ESColor");
            }
        }

        /// <summary>
        /// Grid length for MultiLanguage setting
        /// </summary>
        public GridLength MultiLanguageGridLength
        {
            get { return _multiLanguageGridLength; }
            set
            {
                Set(ref _multiLanguageGridLength, value);
            }
        }

        /// <summary>
        /// Last icon code applied to WeatherImage. Each tick compares against it to skip rebuilding
        /// the Uri; it is cleared on error so the next good tick loads the image again.
        /// </summary>
        private string Icon { get; set; }

        /// <summary>
        /// Read on every tick, so after ServicesRestarted replaces it, the following ticks use the
        /// new instance.
        /// </summary>
        private MiddlewareService.iMiddlewareService MiddlewareService { get; set; }
        /// <summary>
        /// Only codes in this list are turned into an image path; any other code leaves the current
        /// image in place.
        /// </summary>
        private List<string> KnownIcons = new List<string>()
        {
            "01d","01n"
            ,"02d","02n"
            ,"03d","03n"
            ,"04d","04n"
            ,"09d","09n"
            ,"10d","10n"
            ,"11d","11n"
            ,"13d","13n"
            ,"50d","50n"
        };
        #endregion

        #region Timer fields
        /// <summary>
        /// Both timers are System.Timers.Timer, so their Elapsed handlers run on thread-pool
        /// threads rather than the UI thread.
        /// </summary>
        private System.Timers.Timer t;
        private Timer waitTimer;
        /// <summary>
        /// Number of operator-menu taps in the current wait window. It is reset when the window
        /// elapses or when it reaches five.
        /// </summary>
        private int clicks;
        #endregion

        #region Constructor
        /// <summary>
        /// Both timers are created here but not started: t starts on view load and waitTimer on the
        /// first tap. The time and date set here are overwritten by the first tick, one second
        /// after load.
        /// </summary>
        public TimeAndWeatherViewModel(iMiddlewareService middlewareService,
           iLanguageService languageService, iConfigurationService configurationService)
        {
            MiddlewareService = middlewareService;
            this.languageService = languageService;
            this.configurationService = configurationService;

            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);
            OpMenuLoginCommand = new RelayCommand(Clicked);

            ChangeLanguageCommand = new RelayCommand(ChangeLanguage);
            CurrentTime = DateTime.Now.ToShortDateString();
            CurrentDate = DateTime.Now.ToShortTimeString();

            t = new System.Timers.Timer(1000);
            t.Elapsed += new ElapsedEventHandler(T_Elapsed);

            waitTimer = new Timer(5000);
            waitTimer.Elapsed += WaitTimer_Elapsed;

            ((App)Application.Current).ServicesRestarted += TimeAndWeatherViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the middleware the application holds after a restart, whose weather the
        /// timer shows.
        /// </summary>
        private void TimeAndWeatherViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            MiddlewareService = ((App)Application.Current).MiddlewareService;
        }

        /// <summary>
        /// Closes the tap window. Stopping is needed because a System.Timers.Timer auto-resets by
        /// default and would otherwise keep firing every 5000 ms.
        /// </summary>
        private void WaitTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            waitTimer.Stop();
            clicks = 0;
        }

        #endregion

        #region Methods
        private void ViewUnloaded()
        {
            t.Stop();
        }

        private void ViewLoaded()
        {
            DetectLanguage();
            t.Start();
        }

        /// <summary>
        /// The language service changes first, so the changeLanguage broadcast and the recoloring
        /// below both see the new SelectedLanguage.
        /// </summary>
        private void ChangeLanguage()
        {
            languageService.ChangeLanguage();
            Messenger.Default.Send(new NotificationMessage<ChangeLanguageMessage>(new ChangeLanguageMessage(), "changeLanguage"));
            DetectLanguage();
        }

        /// <summary>
        /// A star width of 1 shows the language column and 0 collapses it; Set raises
        /// PropertyChanged only when the length actually changes. Each brush is Lime for the
        /// selected language and Black otherwise, so a language other than en, fr or es leaves all
        /// three black.
        /// </summary>
        private void DetectLanguage()
        {
            if (configurationService.GetValue(SettingNames.MULTILANGUAGEENABLED, false))
            {
                MultiLanguageGridLength = new GridLength(1, GridUnitType.Star);
            }
            else
            {
                MultiLanguageGridLength = new GridLength(0, GridUnitType.Star);
            }

            LanguageText = languageService.GetValueToUpper("LANGUAGE");
            ENColor = (languageService.SelectedLanguage == Iso639languages.en) ? new SolidColorBrush(Colors.Lime) : new SolidColorBrush(Colors.Black);
            FRColor = (languageService.SelectedLanguage == Iso639languages.fr) ? new SolidColorBrush(Colors.Lime) : new SolidColorBrush(Colors.Black);
            ESColor = (languageService.SelectedLanguage == Iso639languages.es) ? new SolidColorBrush(Colors.Lime) : new SolidColorBrush(Colors.Black);
        }

        /// <summary>
        /// Opens the admin login after five taps inside the 5000 ms window that the first tap
        /// starts. For example, taps at 0, 1, 2, 3 and 4 seconds reach five and open it. If the
        /// fifth tap comes at 6 seconds, the window already elapsed at 5 seconds and reset the
        /// count, so that tap starts a new window at one.
        /// </summary>
        private void Clicked()
        {
            // Start wait timer
            if (!waitTimer.Enabled)
            {
                waitTimer.Start();
            }

            clicks++;
            // If there are already 5 clicks, then show the dialog
            if (clicks >= 5)
            {
                waitTimer.Stop();
                clicks = 0;

                // The flag is set on the instance the container returns by default before the
                // dialog message is sent.
                var vm = SimpleIoc.Default.GetInstance<AdminLogInViewModel>();
                vm.OperatorMenuLogin = true;

                // Send message to open Admin Menu
                Messenger.Default.Send(
                    new NotificationMessage<DialogWindowMessage>(
                        new DialogWindowMessage()
                        {
                            UserControlType = typeof(AdminLogInControl),
                            DialogTimeout = new DialogTimeoutMessage()
                            {
                                Name = "OpMenuLogin",
                                Timeout = 20000
                            }
                        }, "OpenAdminMenu"));
            }
        }

        /// <summary>
        /// Temperature is rounded half away from zero: 21.5 shows as 22° and -2.5 as -3°. A null
        /// Weather gives 0. Any reading that rounds to 0, such as 0.4, clears the text exactly as
        /// missing data does, and the icon update is skipped.
        /// </summary>
        private void T_Elapsed(object sender, ElapsedEventArgs e)
        {
            CurrentTime = DateTime.Now.ToShortDateString();
            CurrentDate = DateTime.Now.ToLongTimeString();
            try
            {
                var temperature = Math.Round((decimal)(this.MiddlewareService.Weather?.Temperature ?? 0), 0, MidpointRounding.AwayFromZero);
                if (temperature == 0)
                {
                    CurrentTemp = String.Empty;
                }
                else
                {
                    CurrentTemp = temperature.ToString() + "°";

                    if (this.MiddlewareService.Weather?.Icon != null)
                    {
                        var icon = this.MiddlewareService.Weather?.Icon;
                        // For example, a new known code 10n becomes ../Images/Weather/10n.png. The
                        // Uri and Icon are assigned inside Dispatcher.Invoke, so the image changes
                        // on the UI thread.
                        if (icon != Icon && KnownIcons.Contains(icon))
                        {
                            var filepath = $"../Images/Weather/{icon}.png";
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                WeatherImage = new Uri(filepath, UriKind.Relative);
                                Icon = icon;
                            });

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures in the weather part are logged, and the temperature, icon code and
                // image are cleared. The clock values were already set above, and the next tick
                // tries the weather again.
                logger.Error(ex, "Weather Updater - An unhandled exception has occurred");
                CurrentTemp = Icon = String.Empty;
                WeatherImage = null;
            }
        }
        #endregion
    }
}
