/*
 * Builds the device test list from the device settings on every view load, then hooks the
 * session's device tests activity. Each TestPerformed result is applied on the UI thread to the
 * entry with the matching device type. The entries are shared, mutable DeviceTest objects:
 * results, Reset and the all-passed check change them in place, and the list itself is replaced so
 * the binding redraws. ViewLoaded and ViewUnloaded pair the event hookup, and MainMenu completes
 * the activity. An application services restart swaps in fresh device and session services for the
 * next load.
 */
using ConfigurationService;
using DeviceService;
using DeviceService.Devices;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using Kiosk.Configuration;
using Kiosk.Ui.Activities;
using Kiosk.Ui.Helpers;
using Kiosk.Ui.Model;
using Kiosk.Ui.View;
using LanguageService;
using SessionService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Kiosk.Ui.ViewModel
{
    /// <summary>
    /// Administrator device tests: one entry per configured device, each with the tests the
    /// device tests activity reports on. Focusing the activity arms the devices; every scan,
    /// swipe, bill, fingerprint, door change or temperature reading it reports marks its test.
    /// </summary>
    public class AdminDeviceTestsViewModel : ViewModelBase
    {
        #region Private Variables
        /// <summary>
        /// The sensor board reports its door state as one of these two strings. The handler finds
        /// the door test whose TestParameter equals the reported string, so the constants must
        /// match the activity's strings exactly.
        /// </summary>
        private const string DOOR_OPENED = "OPENED";
        private const string DOOR_CLOSED = "CLOSED";
        /// <summary>
        /// Used only as a TestParameter, to find the temperature test when a temperature dictionary
        /// arrives.
        /// </summary>
        private const string TEMPERATURES = "TEMPERATURES";

        /// <summary>
        /// The bound list of entries, one per configured device and in the order CreateDeviceTests
        /// adds them.
        /// </summary>
        private List<DeviceTest> _deviceTests;
        private string _deviceTestsText;
        private string _resetText;
        private string _refreshText;
        private string _sendReportText;
        private string _mainMenuText;
        private string _backToTopText;
        /// <summary>
        /// Fetched anew on each ViewLoaded. Refresh, ViewUnloaded and MainMenu all use whichever
        /// activity the last load obtained.
        /// </summary>
        private iDeviceTestsActivity deviceTestsActivity;
        private iDeviceService deviceService;
        private iSessionService sessionService;
        private iLanguageService languageService;
        private iConfigurationService configuration;
        #endregion

        #region Public Properties
        public ICommand ResetCommand { get; private set; }
        public ICommand RefreshCommand { get; private set; }
        public ICommand SendReportCommand { get; private set; }
        public ICommand MainMenuCommand { get; private set; }
        public ICommand ViewLoadedCommand { get; private set; }
        public ICommand ViewUnloadedCommand { get; private set; }

        /// <summary>
        /// A new list is assigned after every result, because DeviceTest and Test raise no change
        /// notifications of their own.
        /// </summary>
        public List<DeviceTest> DeviceTests
        {
            get { return _deviceTests; }
            set { _deviceTests = value; RaisePropertyChanged("DeviceTests"); }
        }

        public string DeviceTestsText
        {
            get { return _deviceTestsText; }
            set { _deviceTestsText = value; RaisePropertyChanged("DeviceTestsText"); }
        }

        public string ResetText
        {
            get { return _resetText; }
            set { _resetText = value; RaisePropertyChanged("ResetText"); }
        }

        public string RefreshText
        {
            get { return _refreshText; }
            set { _refreshText = value; RaisePropertyChanged("RefreshText"); }
        }

        public string SendReportText
        {
            get { return _sendReportText; }
            set { _sendReportText = value; RaisePropertyChanged("SendReportText"); }
        }

        public string MainMenuText
        {
            get { return _mainMenuText; }
            set { _mainMenuText = value; RaisePropertyChanged("MainMenuText"); }
        }

        public string BackToTopText
        {
            get { return _backToTopText; }
            set { _backToTopText = value; RaisePropertyChanged("BackToTopText"); }
        }
        #endregion

        #region Constructor
        public AdminDeviceTestsViewModel(iDeviceService deviceService, iSessionService sessionService, iLanguageService lngSvc, iConfigurationService configuration)
        {
            this.deviceService = deviceService;
            this.sessionService = sessionService;
            this.languageService = lngSvc;
            this.configuration = configuration;
            // An empty list lets the binding show nothing before the first load, instead of a
            // null.
            DeviceTests = new List<DeviceTest>();
            ResetCommand = new RelayCommand(Reset);
            RefreshCommand = new RelayCommand(Refresh);
            SendReportCommand = new RelayCommand(SendReport);
            MainMenuCommand = new RelayCommand(MainMenu);
            ViewLoadedCommand = new RelayCommand(ViewLoaded);
            ViewUnloadedCommand = new RelayCommand(ViewUnloaded);

            ((App)Application.Current).ServicesRestarted += AdminDeviceTestsViewModel_ServicesRestarted;
        }

        /// <summary>
        /// Swaps in the services the application holds after a restart; the view's next load
        /// hooks their events.
        /// </summary>
        private void AdminDeviceTestsViewModel_ServicesRestarted(object sender, EventArgs e)
        {
            this.deviceService = ((App)Application.Current).DeviceService;
            this.sessionService = ((App)Application.Current).SessionService;
        }
        #endregion

        #region Private Methods
        private void ViewLoaded()
        {
            DeviceTestsText = languageService.GetValueToUpper("DEVICE_TESTS");
            ResetText = languageService.GetValueToUpper("RESET_ALL_TESTS");
            RefreshText = languageService.GetValueToUpper("REFRESH_ALL_DEVICES");
            SendReportText = languageService.GetValueToUpper("SEND_REPORT");
            MainMenuText = languageService.GetValueToUpper("MAIN_MENU");
            BackToTopText = languageService.GetValueToUpper("BACK_TO_TOP");

            // The list is rebuilt on every load, so results from an earlier visit are dropped and
            // each entry's Online flag is read again.
            DeviceTests = CreateDeviceTests();

            // The activity comes from the current session service, which may be one swapped in by
            // ServicesRestarted.
            deviceTestsActivity = sessionService.GetActivity<iDeviceTestsActivity>(true);
            // ViewUnloaded removes this handler. Without that pairing, a repeat visit that gets
            // the same activity would apply each result twice.
            deviceTestsActivity.TestPerformed += DeviceTestsActivity_TestPerformed;
            // Loading asks the activity to refresh the sensor board, the same call the Refresh
            // button makes.
            deviceTestsActivity.RefreshSensorBoard();
        }

        private void ViewUnloaded()
        {
            deviceTestsActivity.TestPerformed -= DeviceTestsActivity_TestPerformed;
        }

        /// <summary>
        /// A device gets its entry only when the configuration names one.
        /// </summary>
        private List<DeviceTest> CreateDeviceTests()
        {
            // Devices are checked in a fixed order: barcode scanner, card reader, bill validator,
            // fingerprint scanner, sensor board. The list keeps that order.
            List<DeviceTest> deviceTests = new List<DeviceTest>();

            // GetValue falls back to None, so a missing setting counts as no device. For example,
            // an unset barcode scanner setting leaves the scanner out of the list, and its results
            // are then ignored.
            if (configuration.GetValue(SettingNames.DEVICES_BARCODESCANNER, barcodeScannerTypes.None) != barcodeScannerTypes.None)
                deviceTests.Add(CreateDeviceTest<iBarcodeScanner>(Properties.AdminResources.BARCODE_SCANNER, new Test("SCAN A BARCODE")));

            if (configuration.GetValue(SettingNames.DEVICES_MAGNETICSTRIPEREADER, magneticStripeReaderTypes.None) != magneticStripeReaderTypes.None)
                deviceTests.Add(CreateDeviceTest<iCardReader>(Properties.AdminResources.MAGNETIC_STRIPE_READER, new Test("SWIPE A CARD")));

            if (configuration.GetValue(SettingNames.DEVICES_BILLVALIDATORREADER, billValidatorTypes.None) != billValidatorTypes.None)
                deviceTests.Add(CreateDeviceTest<iBillValidator>(Properties.AdminResources.BILL_VALIDATOR, new Test("INSERT A BILL")));

            if (configuration.GetValue(SettingNames.DEVICES_FINGERPRINTSCANNER, fingerprintScannerTypes.None) != fingerprintScannerTypes.None)
                deviceTests.Add(CreateDeviceTest<iFingerprintScanner>(Properties.AdminResources.FINGERPRINT_SCANNER, new Test("SCAN A FINGERPRINT")));

            // The sensor board is the only device with several tests, each told apart by its
            // TestParameter. The other devices have one test without a parameter.
            if (configuration.GetValue(SettingNames.DEVICES_SENSORBOARD, sensorBoardTypes.None) != sensorBoardTypes.None)
                deviceTests.Add(CreateDeviceTest<iSensorBoard>(Properties.AdminResources.SENSOR_BOARD,
                                                               new Test("OPEN THE DOOR", DOOR_OPENED),
                                                               new Test("CLOSE THE DOOR", DOOR_CLOSED),
                                                               new Test("READ THE TEMPERATURES", TEMPERATURES)));

            return deviceTests;
        }

        private DeviceTest CreateDeviceTest<T>(string name, params Test[] tests) where T : iDevice
        {
            // The service may hold no device of this type; that case is reported as offline rather
            // than failing.
            T device = deviceService.GetDevice<T>();
            // The display name is upper-cased here, so the resource strings can be in any case.
            return new DeviceTest(typeof(T), name.ToUpper(), languageService)
            {
                Tests = tests.ToList(),
                Online = device != null && device.Status()
            };
        }

        /// <summary>
        /// Results are [activity type, passed, (bill denomination), message] for the scanner,
        /// card reader, bill validator and fingerprint scanner, and [("OPENED" or "CLOSED"),
        /// temperatures by monitor] for the sensor board.
        /// </summary>
        private void DeviceTestsActivity_TestPerformed(object sender, DeviceTestResult e)
        {
            // Invoke runs the update on the UI thread and waits for it. The bound list and its
            // entries are changed there, whichever thread raised the event.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Entries are matched by device type. A result for a device with no entry, or for
                // an entry marked IGNORE, is dropped.
                DeviceTest deviceTest = DeviceTests.FirstOrDefault(x => x.DeviceType == e.DeviceType);
                if (deviceTest == null || deviceTest.Status == TestStatus.IGNORE)
                    return;

                if (e.DeviceType == typeof(iSensorBoard))
                {
                    foreach (object result in e.Results)
                    {
                        // A door string is stored as the test's result, and that test is marked
                        // passed. Opening and closing are separate tests, so each must be seen
                        // once.
                        if (result is string door)
                        {
                            Test doorTest = deviceTest.Tests.First(x => door.Equals(x.TestParameter));
                            doorTest.Result = door;
                            deviceTest.UpdateTest(doorTest, TestStatus.PASSED, true);
                        }
                        else if (result is Dictionary<int, string> temperatures)
                        {
                            Test temperatureTest = deviceTest.Tests.First(x => TEMPERATURES.Equals(x.TestParameter));
                            // The temperatures are joined as key and value pairs. For example, {1:
                            // "4.5", 2: ""} gives "1: 4.5, 2: " and passes, because one value is
                            // non-empty. The test fails only when every value is empty.
                            temperatureTest.Result = string.Join(", ", temperatures.Select(x => x.Key + ": " + x.Value));
                            deviceTest.UpdateTest(temperatureTest, temperatures.Values.Any(x => !string.IsNullOrEmpty(x)) ? TestStatus.PASSED : TestStatus.FAILED, true);
                        }
                    }
                }
                else
                {
                    // Single-test devices always update their first test. The message is taken
                    // from the last element, so the extra bill denomination element does not shift
                    // it.
                    Test test = deviceTest.Tests.First();
                    test.Result = e.Results.Last().ToString();
                    // Index 1 holds the pass flag. For example, [type, true, 20, "OK"] from the
                    // bill validator stores "OK" and marks the test PASSED.
                    deviceTest.UpdateTest(test, (bool)e.Results[1] ? TestStatus.PASSED : TestStatus.FAILED, true);
                }

                // UpdateTest leaves the status as it was once every test has passed.
                if (deviceTest.Tests.All(x => x.Status == TestStatus.PASSED))
                    deviceTest.Status = TestStatus.PASSED;

                DeviceTests = new List<DeviceTest>(DeviceTests);
            });
        }

        private void Reset()
        {
            // The entries are reset in place. The activity stays hooked, so later results still
            // mark the tests.
            DeviceTests.ForEach(x => x.Reset());
            DeviceTests = new List<DeviceTest>(DeviceTests);
        }

        private void Refresh()
        {
            // Only the sensor board is refreshed. The entries for the other devices keep their
            // current results.
            deviceTestsActivity.RefreshSensorBoard();
        }

        private void SendReport()
        {
            // The report view model receives the current list before the dialog is requested. It
            // holds the same DeviceTest objects this screen shows.
            SimpleIoc.Default.GetInstance<AdminSendTestsReportViewModel>().DeviceTests = DeviceTests;
            MessengerInstance.Send(new NotificationMessage<DialogWindowMessage>(
                new DialogWindowMessage { UserControlType = typeof(AdminSendTestsReportControl) }, "SendTestsReport"));
        }

        /// <summary>
        /// Completing the activity releases the devices it armed, the bill validator first.
        /// </summary>
        private void MainMenu()
        {
            // The activity is completed before navigating away. The TestPerformed handler stays
            // attached until the view unloads.
            sessionService.Complete(deviceTestsActivity);
            MessengerInstance.Send(new NotificationMessage<AdministrativeMenuMessage>(
                new AdministrativeMenuMessage { UserControlType = typeof(AdminMainMenuControl) }, "ExitDeviceTests"));
        }
        #endregion
    }
}
