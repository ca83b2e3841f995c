/*
 * Checks how DeviceService chooses, starts, stops and wires device drivers to listeners.
 * AddDevices registers every device kind through its Factory in a fixed order. Its alert handler
 * is attached before any factory runs; it records each DeviceServiceAlert in alerts and sets
 * cameraAlert when the camera reports none attached. Configured drivers with no hardware present
 * fall back to mocks and raise configuration alerts, while default settings give mocks silently.
 * Each StartAll is followed by StopAll, because starting the camera leaves its watchdog running.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DeviceService;
using DeviceService.Devices;
using Kiosk.Configuration;
using Xunit;

namespace Kiosk.Tests
{
    public class DeviceTests : DatabaseTest
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so this list starts empty in every test.
        /// </summary>
        private readonly List<DeviceAlertArgs> alerts = new List<DeviceAlertArgs>();
        /// <summary>
        /// Set when the camera reports that none is attached, which ends its first check after
        /// StartAll.
        /// </summary>
        private readonly ManualResetEventSlim cameraAlert = new ManualResetEventSlim();

        /// <summary>
        /// Builds settings in memory only, with no file or database. Arguments are name/value
        /// pairs, and LoadConfigProperties turns the strings into the typed properties the
        /// factories read.
        /// </summary>
        private static ConfigurationService.ConfigurationService Configuration(params string[] settings)
        {
            var configuration = new ConfigurationService.ConfigurationService("KIOSKTEST");
            for (int i = 0; i < settings.Length; i += 2)
            {
                configuration.UpsertSetting(settings[i], settings[i + 1]);
            }
            configuration.LoadConfigProperties();
            return configuration;
        }

        /// <summary>
        /// A DeviceService with every device added as App.StartServices adds them.
        /// </summary>
        private DeviceService.DeviceService AddDevices(KioskConfiguration configuration)
        {
            var deviceService = new DeviceService.DeviceService();
            // Subscribed before any factory runs, so alerts raised while a driver is being chosen
            // are captured too.
            deviceService.DeviceServiceAlert += (sender, e) =>
            {
                alerts.Add(e);
                if (e.Body.StartsWith("No cameras detected"))
                {
                    cameraAlert.Set();
                }
            };
            // The order of these calls sets the order of the alerts the first test expects.
            deviceService.AddDevice(BarcodeScanner.Factory(configuration, deviceService));
            deviceService.AddDevice(BillValidator.Factory(configuration, deviceService));
            deviceService.AddDevice(Camera.Factory(configuration, deviceService));
            deviceService.AddDevice(CastlesTerminal.Factory(configuration, deviceService));
            deviceService.AddDevice(FingerprintScanner.Factory(configuration, deviceService));
            deviceService.AddDevice(CardReader.Factory(configuration, deviceService, null));
            deviceService.AddDevice(NayaxTerminal.Factory(configuration, deviceService));
            deviceService.AddDevice(RfidReader.Factory(configuration, deviceService));
            deviceService.AddDevice(SensorBoard.Factory(configuration, deviceService));
            deviceService.AddDevice(DoorSwitch.Factory(configuration, deviceService));
            deviceService.AddDevice(UCB.Factory(configuration, deviceService));
            return deviceService;
        }

        /// <summary>
        /// StartAll, then the wait for the camera's first look (there is no camera here), after
        /// which its watchdog runs and StopAll stops it.
        /// </summary>
        private void StartAll(iDeviceService deviceService)
        {
            deviceService.StartAll();
            // Fails the test if the camera has not reported within five seconds.
            Assert.True(cameraAlert.Wait(5000));
        }

        [DatabaseFact]
        public void EachDeviceIsTheConfiguredDriverWhenItIsThereElseItsMockWithTheConfigAlert()
        {
            // Settings are prepared through one instance and read back through a fresh one loaded
            // as at startup, so the factories see database values.
            var stored = new ConfigurationService.ConfigurationService("KIOSKTEST");
            stored.LoadFromDB();
            stored.UpsertSetting("Devices.BarcodeScanner", "Motorola");
            stored.UpsertSetting("Devices.BillValidatorReader", "AE2812U5M");
            stored.UpsertSetting("Devices.BillValidatorPort", "/dev/ttyUSB5");
            stored.UpsertSetting("Devices.CastlesTerminal", "UPT1000");
            stored.UpsertSetting("Devices.FingerprintScanner", "Digital_Persona_U_are_U_4500");
            stored.UpsertSetting("Devices.MagneticStripeReader", "Ingenico");
            stored.UpsertSetting("Devices.NayaxTerminal", "VPOS");
            stored.UpsertSetting("Devices.NayaxTerminalPort", "/dev/ttyUSB6");
            stored.UpsertSetting("Devices.SensorBoard", "VE1015234");
            // The other values were only upserted in memory. The alerts below quote them, which
            // shows this save also wrote them to the database.
            stored.SaveToDB("Devices.DoorSwitch", "VE1015234DoorSwitch");
            // As App.Application_Startup reads the settings.
            var configuration = new ConfigurationService.ConfigurationService("KIOSKTEST");
            configuration.LoadFromFile("Config/Configuration.xml");
            configuration.LoadFromDB();

            var deviceService = AddDevices(configuration);

            // A configured validator port is used without looking for the device.
            Assert.IsType<AE281U5M>(deviceService.GetDevice<iBillValidator>());
            // The camera is not replaced by its mock, even though no camera is attached.
            Assert.IsNotType<MockCamera>(deviceService.GetDevice<iCamera>());
            Assert.IsType<MockBarcodeScanner>(deviceService.GetDevice<iBarcodeScanner>());
            Assert.IsType<MockCastlesTerminal>(deviceService.GetDevice<iCastlesTerminal>());
            Assert.IsType<MockFingerprintScanner>(deviceService.GetDevice<iFingerprintScanner>());
            Assert.IsType<MockCardReader>(deviceService.GetDevice<iCardReader>());
            Assert.IsType<MockNayaxTerminal>(deviceService.GetDevice<iNayaxTerminal>());
            Assert.IsType<MockSensorBoard>(deviceService.GetDevice<iSensorBoard>());
            Assert.IsType<MockDoorSwitch>(deviceService.GetDevice<iDoorSwitch>());
            Assert.IsType<MockUCB>(deviceService.GetDevice<iUCB>());
            // One alert for each configured device that fell back to its mock, in AddDevices
            // order. The bill validator, camera and UCB raise none.
            Assert.Equal(new[]
            {
                "BarcodeScanner Failure - Failed to initialize",
                "CastlesTerminal ConfigFailure - Missing COM Port",
                "FingerprintScanner ConfigFailure - Configuration unrecognized Digital_Persona_U_are_U_4500",
                "MagneticStripeReader Failure - Failed to initialize",
                "NayaxTerminal Failure - Failed to initialize VPOS",
                "SensorBoard failed to initialize VE1015234",
                "DoorSwitch Failed - Failed to initialize"
            }, alerts.Select(x => x.Body));
            Assert.All(alerts, x => Assert.Equal("DeviceAlert", x.Subject));
            // WMI is missing under Mono: the USB lookup finds nothing rather than failing.
            Assert.Empty(DeviceService.DeviceService.FindPnPDevice("DeviceID", "USB\\VID_05E0&PID_1701"));

            // The validator's port does not open: it is logged, and the validator is not ready.
            StartAll(deviceService);
            Assert.False(deviceService.GetDevice<iBillValidator>().Status());
            // Stops the camera watchdog that StartAll left running.
            deviceService.StopAll();
        }

        [Fact]
        public void DevicesAreStartedFoundStoppedAndRemovedAsTheServicesUseThem()
        {
            var deviceService = AddDevices(Configuration());
            // None, the default of every kind, gives its mock without an alert.
            Assert.Empty(alerts);
            StartAll(deviceService);

            var cardReader = deviceService.GetDevice<iCardReader>();
            Assert.IsType<MockCardReader>(cardReader);
            // A single mock serves both the card reader and the magnetic stripe reader interfaces.
            Assert.Same(cardReader, deviceService.GetDevice<iMagneticStripeReader>());

            deviceService.StopAll();
            // After RemoveAll, lookups return null instead of throwing.
            deviceService.RemoveAll();
            Assert.Null(deviceService.GetDevice<iCardReader>());
            Assert.Null(deviceService.GetDevice<iBarcodeScanner>());
        }

        /// <summary>
        /// Records each Start and Stop before it may throw, so a failing call still appears in
        /// Calls.
        /// </summary>
        private class RecordingDevice : DeviceAbstract
        {
            public readonly List<string> Calls = new List<string>();
            public bool Fails;

            public override void Start() => Record("Start");
            public override void Stop() => Record("Stop");

            private void Record(string call)
            {
                Calls.Add(call);
                if (Fails)
                {
                    throw new IOException("port gone");
                }
            }
        }

        [Fact]
        public void ADeviceThatFailsToStartOrStopDoesNotStopTheOthers()
        {
            var deviceService = new DeviceService.DeviceService();
            var broken = new RecordingDevice { Fails = true };
            var next = new RecordingDevice();
            deviceService.AddDevice(broken);
            deviceService.AddDevice(next);

            deviceService.StartAll();
            deviceService.StopAll();

            // Both devices saw both calls, and no exception escaped StartAll or StopAll. A failing
            // device is therefore passed over rather than ending the loop.
            Assert.Equal(new[] { "Start", "Stop" }, broken.Calls);
            Assert.Equal(new[] { "Start", "Stop" }, next.Calls);
        }

        [Fact]
        public void MockDeviceEventsReachTheListenersOfTheDevicesFound()
        {
            var deviceService = AddDevices(Configuration());
            var heard = new List<string>();
            // Handlers go on the instances GetDevice returns. The mocks' On* methods raise events
            // on those same instances.
            deviceService.GetDevice<iBarcodeScanner>().BarcodeScanned += (s, barcode) => heard.Add("barcode " + barcode);
            deviceService.GetDevice<iCardReader>().CardRead += (s, card) => heard.Add("card " + card.Track2Masked);
            deviceService.GetDevice<iCardReader>().CardReadError += (s, error) => heard.Add("error " + error);
            deviceService.GetDevice<iMagneticStripeReader>().MagstripeScanned += (s, card) => heard.Add("swipe");
            deviceService.GetDevice<iBillValidator>().BillInserted += (s, bill) => heard.Add($"{bill.DocumentType} {bill.Denomination}");
            deviceService.GetDevice<iDoorSwitch>().DoorOpened += (s, e) => heard.Add("opened");
            deviceService.GetDevice<iDoorSwitch>().DoorClosed += (s, e) => heard.Add("closed");
            deviceService.GetDevice<iFingerprintScanner>().FingerprintScanned += (s, print) => heard.Add("fingerprint " + print.Fmd);

            ((MockBarcodeScanner)deviceService.GetDevice<iBarcodeScanner>()).OnBarcodeScanned();
            // A barcode typed in by hand takes the scanner's path.
            deviceService.GetDevice<iBarcodeScanner>().ScanBarcode("4006381333931");
            var reader = (MockCardReader)deviceService.GetDevice<iCardReader>();
            // One magstripe call raises CardRead with the masked track, then MagstripeScanned, as
            // the order of "card" and "swipe" below shows.
            reader.OnMagstripeScanned();
            reader.OnCardReadError();
            ((MockBillValidator)deviceService.GetDevice<iBillValidator>()).OnBillInserted("Bill", 20);
            ((MockDoorSwitch)deviceService.GetDevice<iDoorSwitch>()).OnDoorOpened();
            ((MockDoorSwitch)deviceService.GetDevice<iDoorSwitch>()).OnDoorClosed();
            ((MockFingerprintScanner)deviceService.GetDevice<iFingerprintScanner>()).OnFingerprintScanned(new FingerprintData { Fmd = "fmd" });

            // Entries follow the order the events were raised. The first barcode is the value the
            // mock supplies itself.
            Assert.Equal(new[]
            {
                "barcode 0123456789101", "barcode 4006381333931", "card ;405501******1111=1812****************?", "swipe",
                "error INVALID_CARD_DETECTED", "Bill 20", "opened", "closed", "fingerprint fmd"
            }, heard);
        }

        [Fact]
        public void ADevicesOwnAlertAndAFactoryAlertReachTheDeviceServiceAlert()
        {
            var deviceService = AddDevices(Configuration());
            StartAll(deviceService);
            deviceService.StopAll();

            // With the default mocks, the camera's alert is the only one raised during start and
            // stop.
            var alert = alerts.Single();
            Assert.Equal("DeviceAlert", alert.Subject);
            Assert.Equal("No cameras detected, please attach camera", alert.Body);
            // CreateDeviceServiceAlert returns "Subject: Body", but the alert it raises carries
            // only the body.
            Assert.Equal("Subject: Body", deviceService.CreateDeviceServiceAlert("Subject", "Body"));
            Assert.Equal("Body", alerts.Last().Body);
        }

        [Fact]
        public void TemperaturesAreReadWithTheConfiguredOffsetsAndTheMacAddressIsFound()
        {
            // Offsets are given for monitors 1 and 3 only.
            var configuration = Configuration("Devices.SensorBoard", "Mock", "TempMonitor.1.Offset", "2.5", "TempMonitor.3.Offset", "-1");
            var deviceService = AddDevices(configuration);

            // As TemperatureMonitorService.GetTemperatures reads them.
            var offsets = configuration.TemperatureMonitors.GetOffsets();
            var temperatures = deviceService.GetDevice<iSensorBoard>().GetTemperatures(offsets);

            // The offsets cover monitors 1 to 5 in order, with 0 where none was set.
            Assert.Equal(new decimal?[] { 2.5m, 0m, -1m, 0m, 0m }, offsets.Values);
            // These are the mock board's readings by monitor number; monitor 5 has no reading.
            Assert.Equal(new decimal?[] { 50m, 40m, 30m, 0m, null }, new[] { 1, 2, 3, 4, 5 }.Select(x => temperatures[x]));
            // The MAC is either 12 uppercase hex digits or empty, and the device service returns
            // the same value as DeviceHelper.
            Assert.Matches("^([0-9A-F]{12})?$", deviceService.GetMacAddress());
            Assert.Equal(DeviceHelper.GetMacAddress(), deviceService.GetMacAddress());
            Assert.Equal(0, deviceService.GetTeamViewerId());
        }
    }
}
