/*
 * Runs a hardware test screen. While focused, it listens to the barcode scanner, card reader, bill
 * validator, door switch and fingerprint scanner it gets from the device service, and turns each
 * device event into a DeviceTestResult raised through TestPerformed. Focus attaches the handlers
 * and enables bill acceptance. Unfocus detaches the same handlers and disables acceptance, using
 * the device references stored in fields by Focus, so the two calls must come in that order. Door
 * events record the door state and then read the sensor board, whose formatted temperatures go out
 * in the same kind of result. Every event also reports user activity to the session service.
 */
using DeviceService;
using DeviceService.Devices;
using NLog;
using SessionService;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Timers;

namespace Kiosk.Ui.Activities
{
    public class DeviceTestsActivity : iDeviceTestsActivity, SessionService.iSessionActivity
    {
        private const string ACTIVITY_NAME = "Device Test";

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Stays null until the first door event, so sensor readings taken before then (for example
        /// through RefreshSensorBoard) carry no OPENED or CLOSED entry.
        /// </summary>
        private bool? doorOpen = null;
        private Timer sensorBoardTimer;

        private SessionService.iSessionService sessionService;
        private iDeviceService deviceService;
        private iBarcodeScanner barcodeScanner;
        private iBillValidator billValidator;
        private iFingerprintScanner fingerprintScanner;
        private iCardReader magneticStripeReader;
        private iSensorBoard sensorBoard;
        private iDoorSwitch doorSwitch;

        public event EventHandler<DeviceTestResult> TestPerformed;
        public event EventHandler Completed;
        public bool IsCompleted { get; set; }
        public bool IsFocused { get; private set; }
        public bool HasTimer { get { return false; } }

        public DeviceTestsActivity(
            SessionService.iSessionService sessionService,
            iDeviceService deviceService)
        {
            this.sessionService = sessionService;
            this.deviceService = deviceService;

            // Starts out completed; only Focus clears the flag, so an activity that was never
            // focused reports itself completed.
            IsCompleted = true;
        }

        public void Focus()
        {
            logger.Info("DeviceTestsActivity Focus - Attaching BCS/MSR/BV/SB/FP");
            IsFocused = true;
            IsCompleted = false;

            // Devices are fetched again on each Focus and kept in fields, because Unfocus must
            // remove the handlers from the same instances they were added to.
            barcodeScanner = deviceService.GetDevice<iBarcodeScanner>();
            barcodeScanner.BarcodeScanned += BarcodeScanner_BarcodeScanned;

            magneticStripeReader = deviceService.GetDevice<iCardReader>();
            magneticStripeReader.CardRead += MagneticStripeReader_MagstripeScanned;
                        
            billValidator = deviceService.GetDevice<iBillValidator>();
            billValidator.BillInserted += BillValidator_BillInserted;
            // Bills are accepted only while this screen has focus; Unfocus turns acceptance off
            // again.
            billValidator.EnableAcceptance();

            sensorBoard = deviceService.GetDevice<iSensorBoard>();
            doorSwitch = deviceService.GetDevice<iDoorSwitch>();
            doorSwitch.DoorClosed += DoorSwitch_DoorClosed;
            doorSwitch.DoorOpened += DoorSwitch_DoorOpened;

            fingerprintScanner = deviceService?.GetDevice<iFingerprintScanner>();
            fingerprintScanner.FingerprintScanned += FingerprintScanner_FingerprintScanned;

            // explicitly enable the MSR fallback for this test page only
            if (magneticStripeReader is IngenicoUC285)
            {
                ((IngenicoUC285)magneticStripeReader).MsrFallbackEnabled = true;                
            }
        }

        public void Unfocus()
        {
            logger.Info("DeviceTestsActivity Unfocus - Detaching BCS/MSR/BV/SB/FP");
            IsFocused = false;
            barcodeScanner.BarcodeScanned -= BarcodeScanner_BarcodeScanned;
            magneticStripeReader.CardRead -= MagneticStripeReader_MagstripeScanned;
            billValidator.BillInserted -= BillValidator_BillInserted;
            // Acceptance is disabled together with detaching the handler, so no bill is taken with
            // nobody listening.
            billValidator.DisableAcceptance();
            doorSwitch.DoorClosed -= DoorSwitch_DoorClosed;
            doorSwitch.DoorOpened -= DoorSwitch_DoorOpened;
            fingerprintScanner.FingerprintScanned -= FingerprintScanner_FingerprintScanned;

            // undo the MSR fallback setting upon exiting this activity
            if (magneticStripeReader is IngenicoUC285)
            {
                ((IngenicoUC285)magneticStripeReader).MsrFallbackEnabled = false;
            }
        }

        private void BarcodeScanner_BarcodeScanned(object sender, string e)
        {
            sessionService.ActivityDetected(this, "Device Test OnActivity - Barcode Scanner Test Scan Read");
            
            // Scanner results share one layout of activity type, success flag, then message; for a
            // scan of "123" the array is the DeviceTestsActivity type, true and "Scan Returned:
            // 123".
            var resultSet = new List<object> { GetType() };

            // Both null and empty data count as a failed scan and are logged as errors.
            if(String.IsNullOrEmpty(e))
            {
                resultSet.Add(false);
                resultSet.Add("Scan Missing Barcode Data");
                logger.Error("Device Test - Test Missing Barcode Data");
            }
            else
            {
                resultSet.Add(true);
                resultSet.Add("Scan Returned: " + e);
            }

            TestPerformed?.Invoke(this, new DeviceTestResult { DeviceType = typeof(iBarcodeScanner), Results = resultSet.ToArray() });
        }

        private void BillValidator_BillInserted(object sender, BillValidatorEventArgs e)
        {
            // The first $ in the braces is a literal dollar sign, so a denomination of 5 produces
            // "$5.00 Bill Inserted".
            sessionService.ActivityDetected(this, $"{ACTIVITY_NAME} OnActivity - Bill Validator Test ${e.Denomination}.00 Bill Inserted");

            var resultSet = new List<object> { GetType() };
            resultSet.Add(true);
            // Bill results carry four entries instead of three: the type, true, the raw
            // denomination and the message. A bill insert is always reported as a success.
            resultSet.Add(e.Denomination);
            resultSet.Add($"Successfully inserted ${e.Denomination}.00 bill");
            TestPerformed?.Invoke(this, new DeviceTestResult { DeviceType = typeof(iBillValidator), Results = resultSet.ToArray() });
        }

        private void FingerprintScanner_FingerprintScanned(object sender, FingerprintData fingerprintData)
        {
            sessionService.ActivityDetected(this, "Device Test OnActivity - Fingerprint Scanner Test Scan Read");

            var resultSet = new List<object> { GetType() };
            resultSet.Add(true);
            resultSet.Add("Fingerprint Scanned");
                        
            TestPerformed?.Invoke(this, new DeviceTestResult { DeviceType = typeof(iFingerprintScanner), Results = resultSet.ToArray() });
        }

        private void MagneticStripeReader_MagstripeScanned(object sender, CardData e)
        {
            sessionService.ActivityDetected(this, "Device Test OnActivity - MSR Test Swipe Read");
            var resultSet = new List<object> { GetType() };

            // Success depends only on the masked track 2 field. On success the reader is asked for
            // its serial number while the event is being handled, and the serial and data are
            // joined with a newline.
            if (!String.IsNullOrEmpty(e.Track2Masked))
            {
                resultSet.Add(true);
                resultSet.Add("Device Serial: " + magneticStripeReader.GetSerialNumber() + Environment.NewLine + "Data Returned: " + e.Track2Masked);                
            }
            else
            {
                resultSet.Add(false);
                resultSet.Add("Missing Track 2 Data");
                logger.Error("Device Test - Test Missing Track2 Mask Data - unable to determine card type");
            }
            
            TestPerformed?.Invoke(this, new DeviceTestResult { DeviceType = typeof(iCardReader), Results = resultSet.ToArray() });
        }

        private void DoorSwitch_DoorOpened(object sender, EventArgs e)
        {
            doorOpen = true;
            ReadSensorBoard();
        }

        private void DoorSwitch_DoorClosed(object sender, EventArgs e)
        {
            doorOpen = false;
            ReadSensorBoard();
        }

        /// <summary>
        /// Builds a result whose array holds the optional door state string followed by a
        /// dictionary from sensor key to formatted temperature; unlike the scanner results, it has
        /// no activity type or success flag.
        /// </summary>
        private void ReadSensorBoard()
        {
            Dictionary<int, string> temps = new Dictionary<int, string>();
            // The board is handed a new empty dictionary and its returned pairs are copied one by
            // one; a repeated key would make Add throw.
            foreach (var t in sensorBoard.GetTemperatures(new Dictionary<int, decimal?>()))
            {
                temps.Add(t.Key, DisplayTemp(t.Value));
            }

            var resultSet = new List<object> { };
            if(doorOpen != null)
            {
                resultSet.Add(doorOpen.Value ? "OPENED" : "CLOSED");
            }
            resultSet.Add(temps);

            TestPerformed?.Invoke(this, new DeviceTestResult { DeviceType = typeof(iSensorBoard), Results = resultSet.ToArray() });
        }

        /// <summary>
        /// Uses at most one decimal and a °F suffix: 72.34 becomes "72.3°F", and 0.5 becomes ".5°F"
        /// because # drops a leading zero. Null returns an empty string.
        /// </summary>
        public string DisplayTemp(decimal? temp)
        {
            if (temp.HasValue)
                return $"{temp.Value:#.#°F}";

            return String.Empty;
        }

        /// <summary>
        /// Waits one second and then reads the board; being async void, callers cannot await it or
        /// see when it finishes.
        /// </summary>
        public async void RefreshSensorBoard()
        {
            await Task.Delay(1000);
            ReadSensorBoard();
        }

        /// <summary>
        /// Only sets the flag; it neither raises Completed nor detaches any device.
        /// </summary>
        public void Complete()
        {
            IsCompleted = true;
        }
    }

    /// <summary>
    /// Pairs the device interface a result belongs to with an untyped array whose layout depends on
    /// that device, as the handlers above build it.
    /// </summary>
    public class DeviceTestResult
    {
        public Type DeviceType { get; set; }
        public object[] Results { get; set; }
    }
}
