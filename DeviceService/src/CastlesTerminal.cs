/*
 * Picks the Castles payment terminal from configuration and always returns one, using
 * MockCastlesTerminal whenever a UPT1000 cannot be set up.
 */
using Kiosk.Configuration;
using System;

namespace DeviceService.Devices
{
    public static class CastlesTerminal
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public static iCastlesTerminal Factory(KioskConfiguration kioskConfiguration, iDeviceService deviceService)
        {
            iCastlesTerminal castlesTerminal = null;
            try
            {
                switch (kioskConfiguration.CastlesTerminal)
                {
                    case castlesTerminalTypes.None:
                    case castlesTerminalTypes.mock:
                        castlesTerminal = new MockCastlesTerminal();
                        break;
                    // UPT1000 needs UPT1000Port. An empty port gives the mock and a config alert,
                    // without trying the device.
                    case castlesTerminalTypes.UPT1000:
                        if (!string.IsNullOrEmpty(kioskConfiguration.UPT1000Port))
                        {
                            castlesTerminal = new UPT1000(kioskConfiguration.UPT1000Port);
                        }
                        else
                        {
                            castlesTerminal = new MockCastlesTerminal();
                            logger.Error(deviceService.CreateDeviceServiceAlert("DeviceAlert", "CastlesTerminal ConfigFailure - Missing COM Port"));
                        }
                        break;
                    default:
                        castlesTerminal = new MockCastlesTerminal();
                        logger.Error(deviceService.CreateDeviceServiceAlert("DeviceAlert", "CastlesTerminal ConfigFailure - Configuration unrecognized"));
                        break;
                }
            }
            catch (Exception ex)
            {
                // UPT1000's constructor throws when the named port is not among the system's
                // serial ports, and that failure lands here.
                castlesTerminal = new MockCastlesTerminal();
                logger.Error(ex, deviceService.CreateDeviceServiceAlert("DeviceAlert", "CastlesTerminal Failure - Failed to initialize"));
            }

            return castlesTerminal;
        }
    }
}
