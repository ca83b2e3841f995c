/*
 * Watches five numbered temperature probes and, when a probe stays at or above its maximum for
 * longer than its shutdown time, sets TempLock on every product in the areas tied to that probe.
 * The constructor builds probes 1 to 5 from configuration and reads each probe's lock state from
 * the database. Start gets the sensor board and launches a loop that reads all probes about once a
 * minute until Stop cancels it. Each pass raises a threshold event for every unlocked probe over
 * its maximum, and a lockout event once the grace period has passed. The reset methods clear both
 * the database flags and the in-memory Locked flag, which the loop uses to skip probes that are
 * already locked.
 */
using DeviceService;
using DeviceService.Devices;
using Kiosk.Configuration;
using Kiosk.Database;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TemperatureMonitorService
{
    public class TemperatureMonitorService : iTemperatureMonitorService
    {
        private const string SERVICE_NAME = "Temperature Monitor Service";
        private Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// A separate named logger, written to only by the periodic line of readings in RunMonitor.
        /// </summary>
        private Logger temperatureLogger = LogManager.GetLogger("temperatureLogger");
        private int TempLogInterval;
        private iDeviceService deviceService;
        private iSensorBoard sensorBoard;
        private KioskConfiguration kioskConfiguration;
        private CancellationTokenSource cts;
        private TaskScheduler scheduler;
        public List<TemperatureMonitor> TemperatureMonitors { get; private set; }
        public event EventHandler<string> TemperatureLockoutTriggered;
        public event EventHandler<string> TemperatureThresholdExceeded;
        public TemperatureMonitorService(iDeviceService deviceService, KioskConfiguration kioskConfiguration)
        {
            logger.Info("Temperature Monitor Service - Creating new instance and initializing Settings");

            this.deviceService = deviceService;
            this.kioskConfiguration = kioskConfiguration;
            // A missing or negative setting falls back to 15 minutes: 0 or -5 gives 15, while 30
            // stays 30.
            this.TempLogInterval = kioskConfiguration.TemperatureLogInterval <= 0 ? 15 : kioskConfiguration.TemperatureLogInterval;
            //Get TemperatureMonitors
            TemperatureMonitors = new List<TemperatureMonitor>
            {
                new TemperatureMonitor(1),
                new TemperatureMonitor(2),
                new TemperatureMonitor(3),
                new TemperatureMonitor(4),
                new TemperatureMonitor(5),
            };
            // A probe with no matching configuration entry keeps Max 0, so the loop never checks
            // it.
            TemperatureMonitors.ForEach(x =>
            {
                temperatureMonitorType temperatureMonitor = kioskConfiguration.TemperatureMonitors.Where(y => y.Id == x.Id.ToString()).FirstOrDefault();

                if (temperatureMonitor != null)
                {
                    if (!string.IsNullOrEmpty(temperatureMonitor.Areas))
                    {
                        // "Top , Bottom" becomes ["Top", "Bottom"] after the trim on the next
                        // line, which matters because product Area values are matched exactly.
                        x.AreaNames = temperatureMonitor.Areas.Split(',').ToList();
                        x.AreaNames = x.AreaNames.Select(y => y.Trim()).ToList();
                    }

                    x.Offset = temperatureMonitor.Offset;
                    x.TempThreshold = DateTime.UtcNow;
                    x.Max = temperatureMonitor.Max;
                    x.Shutdown = temperatureMonitor.Shutdown;
                    // This must come after Max and Shutdown are set, since IsTempSensorLocked only
                    // queries the database when both are positive; it finds x because
                    // TemperatureMonitors is already assigned.
                    x.Locked = IsTempSensorLocked(x.Id);
                    logger.Info($"{SERVICE_NAME} - Loading Settings for Probe {x.Id} - Threshold {x.Max}° {x.Shutdown} minutes");
                }
                else
                {
                    logger.Warn($"{SERVICE_NAME} - No settings found for Probe {x.Id}");
                }
            });
            scheduler = TaskScheduler.Default;
        }

        public void Start()
        {
            // GetTemperatures reads sensorBoard, so Start must run before any call to it.
            sensorBoard = deviceService.GetDevice<iSensorBoard>();
            cts = new CancellationTokenSource();
            // LongRunning gives the loop its own thread rather than holding a pool thread for the
            // life of the service.
            Task.Factory.StartNew(() => RunMonitor(), cts.Token, TaskCreationOptions.LongRunning, scheduler);
        }

        public void Stop()
        {
            // Signals the loop and also wakes its one-minute wait, so the loop ends without
            // waiting the full minute.
            cts.Cancel();
        }

        public Dictionary<int, decimal?> GetTemperatures()
        {
            // Results are keyed by probe number, and a probe with no reading has a null value.
            return sensorBoard.GetTemperatures(kioskConfiguration.TemperatureMonitors.GetOffsets());
        }

        /// <summary>
        /// Monitors the temperature from the temperature boards and sends events when the TemperatureMax and 
        /// ShutDownTime are exceeded. It also locks the products in the areas associated with each
        /// sensor so that the products are unavailable for purchase when the temperature exceeds the values.
        /// </summary>
        public void RunMonitor()
        {
            while (!cts.IsCancellationRequested)
            {
                // A failed pass (sensor board or database) is logged and the loop goes on with
                // the next pass.
                try
                {
                //get temps from bag
                var temps = GetTemperatures();

                foreach (var temp in temps)
                {
                    // Readings for ids outside probes 1 to 5 are ignored.
                    TemperatureMonitor tempProbe = TemperatureMonitors.Where(x => x.Id == temp.Key).FirstOrDefault();

                    if (null != tempProbe)
                    {
                        // A null reading makes the lifted comparison false, so the probe falls to
                        // the else branch, just like a locked probe or one with Max 0.
                        if (!tempProbe.Locked && tempProbe.Max != 0 && temp.Value >= tempProbe.Max)
                        {
                            logger.Warn($"{SERVICE_NAME} - Temperature Probe #{tempProbe.Id} Max Temperature Value Exceeded - Max: {tempProbe.Max}° Current: {temp.Value}°");
                            // This fires on every pass, roughly once a minute, for as long as the
                            // probe stays over its maximum and unlocked.
                            TemperatureThresholdExceeded?.Invoke(this, $"Temperature Probe #{tempProbe.Id} Max Temperature Value Exceeded - Max: {tempProbe.Max}° Current: {temp.Value}°");
                            // With Shutdown 10 and the last in-range pass at 12:00 UTC, passes up
                            // to 12:10 only raise the threshold event, and the pass at 12:11
                            // locks. Shutdown 0 locks on the first reading over the maximum.
                            if (tempProbe.Shutdown <= 0 || (tempProbe.Shutdown > 0 && tempProbe.TempThreshold.AddMinutes(tempProbe.Shutdown) < DateTime.UtcNow))
                            {
                                logger.Error($"{SERVICE_NAME} - Max Temperature ({tempProbe.Max})° Exceeded shutdown time limit for {String.Join(", ", tempProbe.AreaNames)}");
                                using (var ctx = new EfDbContext())
                                {
                                    // With no area names, no product matches, yet the probe is
                                    // still marked locked below.
                                    ctx.Products.Where(x => tempProbe.AreaNames.Contains(x.Area)).ToList().ForEach(x => x.TempLock = true);
                                    ctx.SaveChanges();
                                }
                                // Locked is set only after SaveChanges succeeds, so a database
                                // failure is caught and the next pass tries again.
                                tempProbe.Locked = true;
                                TemperatureLockoutTriggered?.Invoke(this, $"Max Temperature ({tempProbe.Max})° Exceeded shutdown time limit for {String.Join(", ", tempProbe.AreaNames)}");
                            }
                        }
                        else
                        {
                            // TempThreshold therefore holds the time of the last pass where the
                            // probe was in range, locked or disabled. After a reset, the shutdown
                            // countdown starts from the last locked pass.
                            tempProbe.TempThreshold = DateTime.UtcNow;
                        }
                    }
                }

                // This uses local minutes since midnight. With an interval of 15, 10:30 gives 630
                // % 15 == 0 and writes a line, while 10:31 does not.
                if (TempLogInterval > 0 && (DateTime.Now.Hour * 60 + DateTime.Now.Minute) % TempLogInterval == 0)
                {
                    temperatureLogger.Info(TempLogOutput(temps));
                }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"{SERVICE_NAME} - RunMonitor - An unhandled exception has occurred");
                }
                cts.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(60));
            }
        }

        /// <summary>
        /// Formats temperatures for the log file
        /// </summary>
        /// <param name="temps">Dictionary int, decimal? int representing temperature sensor id and decimal representing temperature</param>
        public string TempLogOutput(Dictionary<int, decimal?> temps)
        {
            // The readings {1: 38.5, 2: null} produce "Current Temperatures T1: 38.5°F T2: OFF ".
            string log = "Current Temperatures ";
            string currentValue = string.Empty;
            foreach (var temp in temps)
            {
                currentValue = temp.Value.HasValue ? temp.Value.ToString() + "\u00B0F" : "OFF";
                log += string.Format("T{0}: {1} ", temp.Key, currentValue);
            }
            return log;
        }

        /// <summary>
        /// Checks the database for the temp lock on the specific bag slots
        /// </summary>
        /// <param name="id">Temperature sensor number</param>
        /// <returns>True/False states representing the lock state</returns>
        public bool IsTempSensorLocked(int id)
        {
            bool locked = false;
            TemperatureMonitor tempProbe = TemperatureMonitors.Where(x => x.Id == id).FirstOrDefault();

            if (null != tempProbe)
            {
                // A cached lock is returned without a database query.
                if (tempProbe.Locked)
                {
                    locked = true;
                }
                else if (tempProbe.Max > 0 && tempProbe.Shutdown > 0)
                {
                    using (var context = new EfDbContext())
                    {
                        // Caches the database result so later calls and the loop see it.
                        tempProbe.Locked = locked = context.Products.Where(x => tempProbe.AreaNames.Contains(x.Area) && x.TempLock == true).Any();
                    }
                }
            }

            return locked;
        }

        /// <summary>
        /// Resets the temperature sensor lock on database and local property
        /// </summary>
        /// <param name="id">Temperature sensor number</param>
        public void ResetTempSensorLock(int id)
        {
            try
            {
                TemperatureMonitor tempProbe = TemperatureMonitors.Where(x => x.Id == id).FirstOrDefault();

                if (null != tempProbe)
                {
                    using (var context = new EfDbContext())
                    {
                        // Clears only the products in this probe's areas.
                        context.Products.Where(x => tempProbe.AreaNames.Contains(x.Area)).ToList().ForEach(x => x.TempLock = false);
                        context.SaveChanges();
                    }
                    // Locked is cleared only after the save, so a failed save leaves the probe
                    // locked and skipped by the loop.
                    tempProbe.Locked = false;
                    logger.Info($"{SERVICE_NAME} - ResetTempSensorLock - Resetting locks on {String.Join(", ", tempProbe.AreaNames)}");
                }
                else
                {
                    // An unknown id is logged rather than thrown, so callers get no failure
                    // signal.
                    logger.Error($"{SERVICE_NAME} - ResetTempSensorLock - No Temperature Probe exists with Id: {id}");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{SERVICE_NAME} - ResetTempSensorLock - An unhandled Exception has occurred");
            }
        }

        /// <summary>
        /// Reset locks on all sensor boards
        /// </summary>
        public void ResetAllTempLocks()
        {
            try
            {
                using (var context = new EfDbContext())
                {
                    TemperatureMonitors.ForEach(x => x.Locked = false);
                    // Clears TempLock on every product, including products in areas that no probe
                    // covers.
                    context.Products.ToList().ForEach(x => x.TempLock = false);
                    context.SaveChanges();
                }
                logger.Info($"{SERVICE_NAME} - ResetAllTempLocks - Resetting all Temperature locks on Products");
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{SERVICE_NAME} - ResetAllTempLocks - An unhandled exception has occurred");
            }
        }
    }
    /// <summary>
    /// Holds one probe's settings and the state shared by the monitor loop and the lock and reset
    /// methods.
    /// </summary>
    public class TemperatureMonitor
    {
        public int Id { get; set; }
        public decimal Offset { get; set; }
        /// <summary>
        /// A value of 0 turns off the over-temperature check for this probe.
        /// </summary>
        public decimal Max { get; set; }
        /// <summary>
        /// The grace period in minutes before locking; 0 or less means the probe locks at once.
        /// </summary>
        public int Shutdown { get; set; }
        /// <summary>
        /// The UTC time of the last pass where the probe was in range or not being checked.
        /// </summary>
        public DateTime TempThreshold { get; set; }
        public bool  Locked { get; set; }
        public List<string> AreaNames { get; set; }
        public TemperatureMonitor(int id)
        {
            Id = id;
            AreaNames = new List<string>();
        }
    }
}
