/*
 * View model for a dialog that shows one advertisement's details. When the view's loaded command
 * fires, it builds a WPF Grid in code from the current Promo: the image, the title, the
 * description and the offer dates, each in its own row. It also fetches the upper-cased OK label
 * from the language service. Promo must be set before loading. The unloaded command drops the
 * grid, and OK sends an "OKSelected" notification through the MvvmLight messenger.
 */
using Kiosk.Database;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Model;
using LanguageService;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Kiosk.Ui.ViewModel
{
    public class AdvertisementDetailsViewModel : ViewModelBase
    {
        #region PrivateMembers
        private Advertisement promo;
        private Grid promoContent;
        private String title;
        private String description;
        private String _okText;

        private iLanguageService languageService;
        #endregion
        #region PrivateMethods

        /// <summary>
        /// Promo must already be set, since DisplayPromo dereferences it without a null check.
        /// </summary>
        private void ViewLoaded()
        {
            DisplayPromo();
            OKText = languageService.GetValueToUpper("OK");
        }

        /// <summary>
        /// Clearing the grid lets the next load build a fresh one from whatever Promo is then.
        /// </summary>
        private void ViewUnloaded()
        {
            PromoContent = null;
        }

        private void DisplayPromo()
        {
            // Star heights for the image, title, description and date rows. With all four present
            // the total is 6.5, so the image gets 4/6.5, about 62% of the height. A missing part
            // gives its row height 0, which hides its element even though one is still added
            // below.
            Double[] daGridLengths = { 4, (Promo.ShowTitle ? 1 : 0), (!String.IsNullOrEmpty(Promo.Description) ? 1 : 0), (!Promo.StartDate.HasValue ? 0 : .5) };
            Style descriptorStyle = Application.Current.FindResource("DialogueTextBlock") as Style;

            PromoContent = new Grid();

            for (int iGridIndex = 0; iGridIndex < daGridLengths.Length; iGridIndex++)
            {
                PromoContent.RowDefinitions.Add(new RowDefinition { Height = new GridLength(daGridLengths[iGridIndex], GridUnitType.Star) });
            }

            // The image bytes are copied into the bitmap's own stream and rewound to 0 so the
            // decoder reads from the start. OnLoad decodes at EndInit, so the source streams are
            // not needed afterwards. Freeze makes the bitmap immutable.
            BitmapImage bmpImage = new BitmapImage();
            bmpImage.BeginInit();
            bmpImage.StreamSource = new MemoryStream();
            bmpImage.CacheOption = BitmapCacheOption.OnLoad;
            bmpImage.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            using (MemoryStream binaryData = new MemoryStream(Promo.DataFile.Data))
            {
                binaryData.CopyTo(bmpImage.StreamSource);
                bmpImage.StreamSource.Seek(0, SeekOrigin.Begin);
            }
            bmpImage.EndInit();
            bmpImage.Freeze();

            // No row is set, so the image sits in row 0, the 4-star row.
            Image imgDisplay = new Image() { Source = bmpImage, Stretch = System.Windows.Media.Stretch.Uniform };
            PromoContent.Children.Add(imgDisplay);

            TextBlock textDisplay = new TextBlock() { Style = descriptorStyle, Padding = new Thickness(10) };
            textDisplay.Text = Promo.Title;
            // DownOnly lets the Viewbox shrink text to fit its row but never enlarge it.
            Viewbox viewBox = new Viewbox() { Stretch = System.Windows.Media.Stretch.Uniform, StretchDirection = StretchDirection.DownOnly };
            viewBox.Child = textDisplay;
            Grid.SetRow(viewBox, 1);
            PromoContent.Children.Add(viewBox);

            textDisplay = new TextBlock() { Style = descriptorStyle, TextWrapping = TextWrapping.Wrap, Padding = new Thickness(10) };
            // Descriptions longer than 250 characters are cut to 246 plus "...", so a
            // 300-character text shows as 249 characters. One of exactly 250 characters is shown
            // whole.
            textDisplay.Text = Promo.Description?.Length > 250 ? Promo.Description?.Substring(0, 246) + "..." : Promo?.Description;
            viewBox = new Viewbox() { Stretch = System.Windows.Media.Stretch.Uniform, StretchDirection = StretchDirection.DownOnly };
            viewBox.Child = textDisplay;
            Grid.SetRow(viewBox, 2);
            PromoContent.Children.Add(viewBox);

            // This block is always added. Without a StartDate it stays empty and its row has
            // height 0. An EndDate is shown only together with a StartDate.
            textDisplay = new TextBlock() { Style = descriptorStyle, Padding = new Thickness(10) };
            if (Promo.StartDate.HasValue)
            {
                // ToShortDateString formats with the current culture.
                textDisplay.Text = "OFFER GOOD " + Promo.StartDate.Value.ToShortDateString();
                if (Promo.EndDate.HasValue)
                {
                    textDisplay.Text += " THRU " + Promo.EndDate.Value.ToShortDateString();
                }
            }
            viewBox = new Viewbox() { Stretch = System.Windows.Media.Stretch.Uniform, StretchDirection = StretchDirection.DownOnly };
            viewBox.Child = textDisplay;
            Grid.SetRow(viewBox, 3);
            PromoContent.Children.Add(viewBox);
        }

        /// <summary>
        /// The message carries a null UserControlType and the token "OKSelected" for whatever
        /// listens on the messenger.
        /// </summary>
        private void OK()
        {
            // Respond to the user clicking the OK Button.
            MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage() { UserControlType = null }, "OKSelected"));
        }
        #endregion
        #region PublicProperties

        public ICommand OKCommand { get; private set; }
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }

        public Advertisement Promo
        {
            get
            {
                return promo;
            }
            set
            {
                promo = value;
                RaisePropertyChanged("Promo");
            }
        }

        /// <summary>
        /// Raising the change lets a bound view pick up each newly built grid, or the null set on
        /// unload.
        /// </summary>
        public Grid PromoContent
        {
            get
            {
                return promoContent;
            }
            set
            {
                promoContent = value;
                RaisePropertyChanged("PromoContent");
            }
        }

        /// <summary>
        /// DisplayPromo reads Promo.Title directly and does not use this property.
        /// </summary>
        public String Title
        {
            get
            {
                return title;
            }
            set
            {
                title = value;
                RaisePropertyChanged("Title");
            }
        }

        public String Description
        {
            get
            {
                return description;
            }
            set
            {
                description = value;
                RaisePropertyChanged("Description");
            }
        }

        public String OKText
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

        #endregion
        #region Constructors

        /// <summary>
        /// The view is expected to bind the loaded and unloaded commands to its own lifecycle so
        /// that the grid is built and released with it.
        /// </summary>
        public AdvertisementDetailsViewModel(iLanguageService lngSvc)
        {
            languageService = lngSvc;

            OKCommand = new RelayCommand(OK);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);
        }
        #endregion
    }
}
