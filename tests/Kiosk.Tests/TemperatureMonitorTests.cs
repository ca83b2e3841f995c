/*
 * Runs TemperatureMonitorService against the mock sensor board, or against a board whose read
 * throws. A probe past its Max raises a threshold event; once its recorded TempThreshold is more
 * than its Shutdown minutes old, the products in its areas are locked in the database and a
 * lockout event fires. The lock state is read back from those product rows, so it holds for a
 * monitor built later. The monitor reads the board on its own thread, which must be stopped with
 * Stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DeviceService.Devices;
using Kiosk.Configuration;
using Kiosk.Database;
using Xunit;

namespace Kiosk.Tests
{
    public class TemperatureMonitorTests : DatabaseTest
    {
        /// <summary>
        /// A board whose first read fails; it keeps the offsets it was asked with and the thread
        /// that read it.
        /// </summary>
        private class FailingBoard : DeviceAbstract, iSensorBoard
        {
            /// <summary>
            /// Set by the read, so the test can wait for the monitor's thread to reach the board.
            /// </summary>
            public readonly ManualResetEventSlim Read = new ManualResetEventSlim();
            public Dictionary<int, decimal?> Offsets;
            public Thread Reader;

            public Dictionary<int, decimal?> GetTemperatures(Dictionary<int, decimal?> offsets)
            {
                // Offsets and thread are kept before throwing, and the event is set first, so the
                // waiting test wakes although the read fails.
                Offsets = offsets;
                Reader = Thread.CurrentThread;
                Read.Set();
                throw new TimeoutException("No answer from the board");
            }
        }

        private static void AddProducts(params Product[] products)
        {
            using (var db = new EfDbContext())
            {
                db.Products.AddRange(products);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Reads every product's lock flag fresh from the database, keyed by product code.
        /// </summary>
        private static Dictionary<string, bool> Locks()
        {
            using (var db = new EfDbContext())
            {
                return db.Products.ToDictionary(x => x.Code, x => x.TempLock);
            }
        }

        [DatabaseFact]
        public void AProbePastItsMaxRaisesItsEventAndLocksItsAreasAfterItsShutdownMinutes()
        {
            AddProducts(new Product { Code = "F", Name = "Ice", Area = "Freezer" }, new Product { Code = "C", Name = "Milk", Area = "Cooler" }, new Product { Code = "S", Name = "Chips", Area = "Shelf" });
            // Settings saved through this service go to the database under the KIOSKTEST name.
            // Each probe gets its areas, its Max and a Shutdown of 10 minutes.
            var stored = new ConfigurationService.ConfigurationService("KIOSKTEST");
            stored.LoadFromDB();
            // The mock board reads 50 on probe 1, 40 on probe 2 and 30 on probe 3.
            foreach (var (id, areas, max) in new[] { ("1", "Freezer", "45"), ("2", "Cooler, Dairy", "35"), ("3", "Shelf", "45") })
            {
                stored.UpsertSetting($"TempMonitor.{id}.Areas", areas);
                stored.UpsertSetting($"TempMonitor.{id}.Max", max);
                stored.UpsertSetting($"TempMonitor.{id}.Shutdown", "10");
            }
            stored.SaveToDB();
            // As App.Application_Startup reads the settings, and InitServices and StartServices
            // build and start the monitor.
            var configuration = new ConfigurationService.ConfigurationService("KIOSKTEST");
            configuration.LoadFromDB();
            var deviceService = new DeviceService.DeviceService();
            deviceService.AddDevice(SensorBoard.Factory(configuration, deviceService));
            var monitor = new TemperatureMonitorService.TemperatureMonitorService(deviceService, configuration);
            // Probe 2 has been past its Max for 11 minutes, probe 1 only from now.
            monitor.TemperatureMonitors.Single(x => x.Id == 2).TempThreshold = DateTime.UtcNow.AddMinutes(-11);
            var exceeded = new List<string>();
            string lockout = null;
            var locked = new ManualResetEventSlim();
            monitor.TemperatureThresholdExceeded += (s, e) => exceeded.Add(e);
            monitor.TemperatureLockoutTriggered += (s, e) => { lockout = e; locked.Set(); };
            deviceService.StartAll();
            monitor.Start();
            try
            {
                // Stop runs in finally so the monitor thread ends even when the wait times out.
                Assert.True(locked.Wait(5000));
            }
            finally
            {
                monitor.Stop();
            }

            // The last reading covers all five mock probes, including probe 4 at 0 and probe 5
            // with no value, though only three are configured.
            Assert.Equal(new Dictionary<int, decimal?> { { 1, 50.0M }, { 2, 40.0M }, { 3, 30.0M }, { 4, 0.0M }, { 5, null } }, monitor.GetTemperatures());
            Assert.Collection(exceeded, x => Assert.StartsWith("Temperature Probe #1 ", x), x => Assert.StartsWith("Temperature Probe #2 ", x));
            // The lockout message ends with the probe's Areas setting as written. Only Milk in
            // Cooler is locked, since no product has the Dairy area and the other probes did not
            // lock.
            Assert.EndsWith("Cooler, Dairy", lockout);
            Assert.Equal(new Dictionary<string, bool> { { "F", false }, { "C", true }, { "S", false } }, Locks());
            Assert.False(monitor.IsTempSensorLocked(1));
            Assert.True(monitor.IsTempSensorLocked(2));

            // Resetting one probe also clears the locks on its areas' products in the database.
            monitor.ResetTempSensorLock(2);
            Assert.False(monitor.IsTempSensorLocked(2));
            Assert.DoesNotContain(true, Locks().Values);
        }

        [DatabaseFact]
        public void ALockLeftInTheDatabaseHoldsAfterARestartUntilAllLocksAreReset()
        {
            AddProducts(new Product { Code = "F", Name = "Ice", Area = "Freezer", TempLock = true }, new Product { Code = "X", Name = "Soup", Area = "Kitchen", TempLock = true });
            var configuration = new KioskConfiguration
            {
                TemperatureMonitors = new[]
                {
                    new temperatureMonitorType { Id = "1", Areas = "Freezer", Max = 45, Shutdown = 10 },
                    // A probe with no Max is never locked.
                    new temperatureMonitorType { Id = "2", Areas = "Kitchen", Shutdown = 10 }
                }
            };

            // The monitor is never started and has no board. Probe 1 reads as locked only because
            // a product in its area is locked in the database.
            var monitor = new TemperatureMonitorService.TemperatureMonitorService(new DeviceService.DeviceService(), configuration);
            Assert.True(monitor.IsTempSensorLocked(1));
            // Probe 2 has no Max, so it reads as unlocked although Soup in Kitchen is locked.
            Assert.False(monitor.IsTempSensorLocked(2));

            // Every product is unlocked, also those of no configured area.
            monitor.ResetAllTempLocks();
            Assert.False(monitor.IsTempSensorLocked(1));
            Assert.DoesNotContain(true, Locks().Values);
        }

        [Fact]
        public void TheBoardIsReadWithTheConfiguredOffsetsAndAFailedReadDoesNotEndTheMonitor()
        {
            var board = new FailingBoard();
            var deviceService = new DeviceService.DeviceService();
            deviceService.AddDevice(board);
            // Offsets are passed to the board keyed by the numeric probe ID, with no entry for
            // unconfigured probes.
            var configuration = new KioskConfiguration
            {
                TemperatureMonitors = new[]
                {
                    new temperatureMonitorType { Id = "1", Offset = 1.5M },
                    new temperatureMonitorType { Id = "3", Offset = -2M }
                }
            };
            var monitor = new TemperatureMonitorService.TemperatureMonitorService(deviceService, configuration);

            monitor.Start();
            try
            {
                Assert.True(board.Read.Wait(5000));
                Assert.Equal(new Dictionary<int, decimal?> { { 1, 1.5M }, { 3, -2M } }, board.Offsets);
                // The monitor's thread lives on and waits for its next pass, a minute later.
                Assert.True(SpinWait.SpinUntil(() => (board.Reader.ThreadState & ThreadState.WaitSleepJoin) != 0, 5000));
            }
            finally
            {
                monitor.Stop();
            }
            // Stop ends the pass wait, so the reading thread exits instead of living on.
            Assert.True(board.Reader.Join(5000));
        }
    }
}
