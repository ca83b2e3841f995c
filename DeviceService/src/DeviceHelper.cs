using Microsoft.Win32;
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace DeviceService
{
    public static class DeviceHelper
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The hardware address of the first network interface that is up, other than loopback,
        /// as 12 hex digits; empty when there is none.
        /// </summary>
        public static string GetMacAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(x => x.GetPhysicalAddress().ToString())
                .FirstOrDefault(x => x.Length > 0) ?? string.Empty;
        }

        /// <summary>
        /// The TeamViewer ClientID from the registry, or 0 when it is not installed (or there is
        /// no registry, as under Mono).
        /// </summary>
        public static long GetTeamViewerId()
        {
            try
            {
                object clientId = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\TeamViewer", "ClientID", null)
                    ?? Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\TeamViewer", "ClientID", null);

                return clientId == null ? 0 : Convert.ToInt64(clientId);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Unable to read the TeamViewer ClientID");
                return 0;
            }
        }
    }
}
