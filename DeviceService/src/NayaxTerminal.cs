/*
 * Picks the iNayaxTerminal implementation named by KioskConfiguration.NayaxTerminal. VPOS is built
 * only when a port is configured. A missing port, an unrecognized setting or an exception during
 * construction each falls back to MockNayaxTerminal and logs alert text built by
 * deviceService.CreateDeviceServiceAlert.
 */
using Kiosk.Configuration;
using NLog;
using System;

namespace DeviceService.Devices
{
    public static class NayaxTerminal
    {
        private readonly static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Never returns null. Every fallback to MockNayaxTerminal, other than an explicit Mock
        /// or None setting, logs a DeviceAlert.
        /// </summary>
        public static iNayaxTerminal Factory(KioskConfiguration kioskConfiguration, iDeviceService deviceService)
        {
            // Every switch branch and the catch assign this variable, so null is never returned.
            iNayaxTerminal device = null;

            try
            {
                switch (kioskConfiguration.NayaxTerminal)
                {
                    case nayaxTerminalTypes.None:
                    case nayaxTerminalTypes.Mock:
                        {
                            device = new MockNayaxTerminal();
                            break;
                        }
                    case nayaxTerminalTypes.VPOS:
                        {
                            if (!string.IsNullOrEmpty(kioskConfiguration.NayaxTerminalPort))
                            {
                                // The VPOS constructor configures the terminal framework and
                                // registers callbacks; anything it throws lands in the catch
                                // below.
                                device = new VPOS(kioskConfiguration.NayaxTerminalPort, kioskConfiguration.Name);
                            }
                            else
                            {
                                device = new MockNayaxTerminal();
                                logger.Error(deviceService.CreateDeviceServiceAlert("DeviceAlert", "NayaxTerminal ConfigFailure - Missing COM Port"));
                            }
                            break;
                        }

                    // Reached for any enum value other than None, Mock or VPOS.
                    default:
                        {
                            device = new MockNayaxTerminal();
                            logger.Error(deviceService.CreateDeviceServiceAlert("DeviceAlert", "NayaxTerminal ConfigFailure - Configuration unrecognized"));
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                // Any exception inside the try ends up here with the same alert text, not only one
                // thrown by VPOS.
                device = new MockNayaxTerminal();
                logger.Error(ex, deviceService.CreateDeviceServiceAlert("DeviceAlert", "NayaxTerminal Failure - Failed to initialize VPOS"));
            }

            return device;
        }
    }
}
