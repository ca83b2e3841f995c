/*
 * Drives a manual barcode entry dialog. A typed or previously used barcode is passed to the
 * barcode scanner device, and a Cancel notification then ends the dialog. Barcodes used during
 * this object's life are kept in a most-recent-first list. Each load rebuilds a StackPanel of
 * buttons from that list, and the buttons bind back to SelectBarcodeCommand. ViewUnloaded empties
 * the panel so the next load does not stack a second set of buttons.
 */
using Kiosk.Ui.Model;
using DeviceService;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Ui.Activities;
using LanguageService;
using SessionService;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Kiosk.Ui.ViewModel
{
	public class ManualBarcodeViewModel : ViewModelBase
    {
        #region Properties
        #region Dependency Properties
        string barcodeString;
        public string BarcodeString
        {
            get { return barcodeString; }
            set
            {
                barcodeString = value;
                RaisePropertyChanged("BarcodeString");
            }
        }

        StackPanel previousBarcodes;
        /// <summary>
        /// The same StackPanel instance is kept for the object's whole life; only its children
        /// change between loads.
        /// </summary>
        public StackPanel PreviousBarcodes
        {
            get { return previousBarcodes; }
            set
            {
                previousBarcodes = value;
                RaisePropertyChanged("PreviousBarcodes");
            }
        }
        #endregion Dependency Properties

        #region Swappable Text
        string _cancelText;
        public string CancelText
        {
            get { return _cancelText; }
            set
            {
                _cancelText = value;
                RaisePropertyChanged("CancelText");
            }
        }

        string _scanText;
        public string ScanText
        {
            get { return _scanText; }
            set
            {
                _scanText = value;
                RaisePropertyChanged("ScanText");
            }
        }
        #endregion Swappable Text

        #region Commands
        public ICommand SelectBarcodeCommand { get; }
        public ICommand ScanCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }
        #endregion Commands
        #endregion Properties

        #region Variables
        SessionService.iSessionService sessionService;
        iShoppingActivity shoppingActivity;
        DeviceService.iDeviceService deviceService;
        LanguageService.iLanguageService languageService;
        /// <summary>
        /// Most recent first and free of duplicates. It survives unloads, so the history lasts as
        /// long as the view model.
        /// </summary>
        List<string> barcodes;
        #endregion Variables

        #region Constructor
        /// <summary>
        /// The history list and the panel are created once here, never on load.
        /// </summary>
        public ManualBarcodeViewModel(SessionService.iSessionService sessionService, DeviceService.iDeviceService deviceService, iLanguageService lngSvc)
        {
            this.sessionService = sessionService;
            this.deviceService = deviceService;
            this.languageService = lngSvc;

            barcodes = new List<string>();
            PreviousBarcodes = new StackPanel();

            SelectBarcodeCommand = new RelayCommand<string>(SelectBarcode);
            ScanCommand = new RelayCommand(Scan);
            CancelCommand = new RelayCommand(Cancel);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);

            ((App)Application.Current).ServicesRestarted += ManualBarcodeViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void ManualBarcodeViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            this.sessionService = ((App)Application.Current).SessionService;
            this.deviceService = ((App)Application.Current).DeviceService;
        }
        #endregion Constructor

        #region Methods
        #region Events
        void ViewLoaded()
        {
            // Clears the input on every load, fetches the localized captions again, then rebuilds
            // the history buttons.
            BarcodeString = string.Empty;
            CancelText = languageService.GetValue("CANCEL");
            ScanText = languageService.GetValue("SCAN");
            // Assigning the same panel back still raises PropertyChanged, so the view picks up the
            // new children.
            PreviousBarcodes = PreviousBarcodesToButtons();
        }

        void ViewUnloaded()
        {
            // Without this Clear, the next load would append a second copy of every history
            // button.
            PreviousBarcodes.Children.Clear();
        }

        void SelectBarcode(string barcode)
        {
            // Null or empty input does nothing: there is no scan, no history change, and the
            // dialog stays open.
            if (!string.IsNullOrEmpty(barcode))
            {
                var barcodeScanner = deviceService.GetDevice<DeviceService.Devices.iBarcodeScanner>();
                // The device is looked up on each call, so a device service swapped in by a
                // restart is used.
                barcodeScanner.ScanBarcode(barcode);

                //Update Barcode List
                if (barcodes.Contains(barcode))
                    barcodes.Remove(barcode);
               
                // Remove followed by Insert at 0 moves a repeat to the front. With history B, A
                // and a new entry A, the list becomes A, B.
                barcodes.Insert(0, barcode);

                // Sends the same Cancel notification as the Cancel command, so a successful entry
                // ends the dialog the same way.
                MessengerInstance.Send<NotificationMessage<DialogWindowMessage>>(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage(), "Cancel"));
            }
        }

        void Scan()
        {
            // Uses the typed text, so an empty box is ignored by SelectBarcode.
            SelectBarcode(BarcodeString);
        }
        #endregion Events

        /// <summary>
        /// Appends one button per remembered barcode to the existing panel and returns that same
        /// panel. It depends on the panel having been cleared on unload.
        /// </summary>
        StackPanel PreviousBarcodesToButtons()
        {
            foreach (var barcode in barcodes)
            {
                var barcodeButton = new Button
                {
                    Margin = new Thickness(0, 2, 0, 2),
                    Style = Application.Current.FindResource("DefaultButton") as Style
                };
                // A Binding without a Source resolves SelectBarcodeCommand against the button's
                // DataContext, which is inherited once the panel sits in the view's tree.
                barcodeButton.SetBinding(Button.CommandProperty, new System.Windows.Data.Binding("SelectBarcodeCommand"));
                // Source = barcode fixes the parameter to this iteration's string.
                barcodeButton.SetBinding(Button.CommandParameterProperty, new System.Windows.Data.Binding() { Source = barcode });
                barcodeButton.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                barcodeButton.VerticalContentAlignment = VerticalAlignment.Stretch;

                var grid = new Grid
                {
                    Margin = new Thickness(0, 5, 0, 5)
                };

                // A single star column holds the centred barcode text.
                var column0 = new ColumnDefinition();
                column0.Width = new GridLength(5, GridUnitType.Star);
                grid.ColumnDefinitions.Add(column0);

                var barcodeTextBlock = new TextBlock
                {
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Text = barcode,
                    Style = Application.Current.FindResource("ProductSearchTextBlock") as Style
                };
                Grid.SetColumn(barcodeTextBlock, 0);
                grid.Children.Add(barcodeTextBlock);

                barcodeButton.Content = grid;
                PreviousBarcodes.Children.Add(barcodeButton);
            }
            return PreviousBarcodes;
        }

        void Cancel()
        {
            MessengerInstance.Send<NotificationMessage<DialogWindowMessage>>(new NotificationMessage<DialogWindowMessage>(new DialogWindowMessage(), "Cancel"));
        }
        #endregion Methods
    }
}
