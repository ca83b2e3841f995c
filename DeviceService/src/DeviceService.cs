/*
 * Holds the kiosk's devices in one locked list and passes on their alerts. Devices are added,
 * found by type, and started or stopped together. StartAll and StopAll work on a snapshot, so one
 * device that throws doesn't stop the rest, and the list isn't locked while drivers run. RemoveAll
 * unsubscribes each device before clearing, so a removed device's later alerts no longer reach
 * DeviceServiceAlert. FindPnPDevice is a separate static WMI lookup that locates hardware and its
 * COM port.
 */
using DeviceService.Devices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace DeviceService
{
    public class DeviceService : iDeviceService
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Guarded by locking on itself for every add, lookup, snapshot and clear.
        /// </summary>
        private readonly List<iDevice> devices = new List<iDevice>();

        public event EventHandler<DeviceAlertArgs> DeviceServiceAlert;

        /// <summary>
        /// Each device's own alerts are passed on as DeviceServiceAlert until RemoveAll.
        /// </summary>
        public void AddDevice(iDevice device)
        {
            // Adding the same device twice subscribes it twice, so its alerts would be passed on
            // twice.
            device.DeviceAlert += Device_DeviceAlert;

            lock (devices)
            {
                devices.Add(device);
            }
        }

        public T GetDevice<T>()
        {
            lock (devices)
            {
                // OfType also matches base types and interfaces, so GetDevice<iDevice>() returns
                // the first device of any kind.
                return devices.OfType<T>().FirstOrDefault();
            }
        }

        public void StartAll()
        {
            ForEachDevice("Start", device => device.Start());
        }

        public void StopAll()
        {
            ForEachDevice("Stop", device => device.Stop());
        }

        public void RemoveAll()
        {
            lock (devices)
            {
                devices.ForEach(device => device.DeviceAlert -= Device_DeviceAlert);
                devices.Clear();
            }
        }

        public string CreateDeviceServiceAlert(string subject, string body)
        {
            // This service is the sender here, while forwarded device alerts keep the device as
            // sender.
            DeviceServiceAlert?.Invoke(this, new DeviceAlertArgs(subject, body));

            return $"{subject}: {body}";
        }

        public string GetMacAddress()
        {
            return DeviceHelper.GetMacAddress();
        }

        public long GetTeamViewerId()
        {
            return DeviceHelper.GetTeamViewerId();
        }

        /// <summary>
        /// The plug-and-play devices whose property contains the pattern, each as its properties
        /// with "Port" added (COM3 from a name such as "USB Serial Device (COM3)"). Where WMI is
        /// missing (Mono throws NotImplementedException) no device is found.
        /// </summary>
        public static List<Dictionary<string, object>> FindPnPDevice(string property, string pattern)
        {
            var found = new List<Dictionary<string, object>>();

            try
            {
                // WQL reads a backslash in a string literal as an escape, so each one is doubled
                // to match IDs that contain backslashes.
                using (var searcher = new ManagementObjectSearcher($"SELECT * FROM Win32_PnPEntity WHERE {property} LIKE '%{pattern.Replace("\\", "\\\\")}%'"))
                {
                    foreach (ManagementBaseObject pnpEntity in searcher.Get())
                    {
                        var properties = pnpEntity.Properties.Cast<PropertyData>().ToDictionary(x => x.Name, x => x.Value);
                        // With no Name, or no "(COMn)" in it, Port is set to an empty string.
                        var port = Regex.Match(pnpEntity["Name"]?.ToString() ?? string.Empty, @"\((COM\d+)\)");
                        properties["Port"] = port.Success ? port.Groups[1].Value : string.Empty;
                        found.Add(properties);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Unable to look up the plug-and-play devices with {property} like {pattern}");
            }

            return found;
        }

        private void Device_DeviceAlert(object sender, DeviceAlertArgs e)
        {
            DeviceServiceAlert?.Invoke(sender, e);
        }

        /// <summary>
        /// A device that throws is logged and the others still run.
        /// </summary>
        private void ForEachDevice(string action, Action<iDevice> run)
        {
            List<iDevice> current;
            lock (devices)
            {
                // Copied under the lock so that Start or Stop runs outside it.
                current = devices.ToList();
            }

            foreach (var device in current)
            {
                try
                {
                    run(device);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"{action} failed for {device.GetType().Name}");
                }
            }
        }
    }
}
