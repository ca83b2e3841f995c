/*
 * Builds the alert service and its sources as the app does, fires each kind of event the service
 * listens to once, then reads the unprocessed equipment-alert messages back from the database in
 * insertion order. The settings saved first give temperature monitor 1 an area and a maximum of
 * 45, and the test expects a threshold alert and then a lockout alert once the monitor runs. A
 * device alert raised after the service stops must add no row, which the final count of 9 checks.
 */
using System.Linq;
using System.Threading;
using DeviceService.Devices;
using Kiosk.Configuration;
using Kiosk.Database;
using Xunit;

namespace Kiosk.Tests
{
    public class AlertServiceTests : DatabaseTest
    {
        /// <summary>
        /// Pending equipment-alert rows as "Subject:Body" in Id order; an empty body still gives
        /// "Subject:". The card-registration tests read alerts through this too.
        /// </summary>
        internal static string[] Alerts()
        {
            using (var db = new EfDbContext())
            {
                // The Subject and Body are joined after ToList, in memory on the fetched rows.
                return db.Messages.Where(m => m.MessageType == MessageTypes.EQUIPMENTALERT && m.ProcessedDate == null)
                    .OrderBy(m => m.Id).ToList().Select(m => m.Subject + ":" + m.Body).ToArray();
            }
        }

        [DatabaseFact]
        public void EachEventTheServiceListensToBecomesAnAlertMessage()
        {
            // One instance saves the settings and a fresh instance loads them, so the services
            // read them from the database as they would at startup.
            var stored = new ConfigurationService.ConfigurationService("KIOSKTEST");
            stored.LoadFromDB();
            stored.UpsertSetting("TempMonitor.1.Areas", "Freezer");
            stored.UpsertSetting("TempMonitor.1.Max", "45");
            stored.SaveToDB();
            // As App.InitServices and StartServices build and start them.
            var configuration = new ConfigurationService.ConfigurationService("KIOSKTEST");
            configuration.LoadFromDB();
            var deviceService = new DeviceService.DeviceService();
            var temperatures = new TemperatureMonitorService.TemperatureMonitorService(deviceService, configuration);
            var creditHandler = new CreditHandler.CreditHandlerService(deviceService, configuration);
            var session = new SessionService.SessionService(configuration);
            var alerts = new AlertService.AlertService(deviceService, temperatures, session, creditHandler);
            alerts.Start();
            deviceService.AddDevice(SensorBoard.Factory(configuration, deviceService));

            alerts.CreateNewAlert("ApplicationStartup");
            session.ActivityAlert("OutOfService", "door");
            deviceService.CreateDeviceServiceAlert("DeviceAlert", "No bill validator");
            creditHandler.OnClientFailure("client down");
            creditHandler.ReverseTransaction("T1");
            creditHandler.OnPendingOfflineTransactions(3);
            creditHandler.OnAuthorizationFailure("bad key");
            // The test waits up to 5 seconds for the lockout before stopping the monitor; without
            // the wait the rows could be read before the lockout alert is written.
            var locked = new ManualResetEventSlim();
            temperatures.TemperatureLockoutTriggered += (s, e) => locked.Set();
            temperatures.Start();
            Assert.True(locked.Wait(5000));
            temperatures.Stop();

            alerts.Stop();
            deviceService.CreateDeviceServiceAlert("DeviceAlert", "after stop");

            string[] rows = Alerts();
            // The first five rows have bodies the test passed in, so they are compared exactly;
            // the rest are checked by subject prefix only.
            Assert.Equal(new[] { "ApplicationStartup:", "OutOfService:door", "DeviceAlert:No bill validator", "DeviceAlert:client down", "TransactionReversed:T1" }, rows.Take(5));
            Assert.StartsWith("PendingOfflineTransactions:", rows[5]);
            Assert.StartsWith("AuthorizationFailure:", rows[6]);
            Assert.StartsWith("TemperatureThreshold:Temperature Probe #1", rows[7]);
            Assert.StartsWith("TemperatureLockout:", rows[8]);
            Assert.Equal(9, rows.Length);
        }
    }
}
