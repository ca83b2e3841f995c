/*
 * Maps the configured fingerprint scanner type to a driver instance. DP4500 talks to real
 * hardware, and None or MockScanner quietly give the mock. Any other value gives the mock and logs
 * a device alert as an error.
 */
using Kiosk.Configuration;
using NLog;
using System;

namespace DeviceService.Devices
{
    /// <summary>
    /// Builds the configured fingerprint scanner. An unknown type or a constructor failure, such as
    /// no hardware, gives MockFingerprintScanner, so the result is never null.
    /// </summary>
    public static class FingerprintScanner
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public static iFingerprintScanner Factory(KioskConfiguration kioskConfiguration, iDeviceService deviceService)
        {
            iFingerprintScanner fingerprintScanner = null;

            logger.Info($"FingerprintScanner loading config, selecting device {kioskConfiguration.FingerprintScanner}");

            try
            {
                switch (kioskConfiguration.FingerprintScanner)
                {
                    case fingerprintScannerTypes.DP4500:
                        // The DP4500 constructor throws when no reader is attached, and the catch
                        // below turns that into the mock.
                        fingerprintScanner = new DP4500(kioskConfiguration);

                        break;

                    case fingerprintScannerTypes.None:
                    case fingerprintScannerTypes.MockScanner:
                        fingerprintScanner = new MockFingerprintScanner();

                        break;

                    default:
                        fingerprintScanner = new MockFingerprintScanner();

                        // The alert text comes from deviceService and is logged at error level, so
                        // a bad setting shows up in the logs.
                        logger.Error(deviceService.CreateDeviceServiceAlert("DeviceAlert", $"FingerprintScanner ConfigFailure - Configuration unrecognized {kioskConfiguration.FingerprintScanner}"));

                        break;
                }
            }
            catch (Exception ex)
            {
                // Replaces anything assigned before the exception, so a half-built driver is never
                // returned.
                fingerprintScanner = new MockFingerprintScanner();

                logger.Error(ex, deviceService.CreateDeviceServiceAlert("DeviceAlert", "FingerprintScanner Failure - Failed to initialize"));
            }

            return fingerprintScanner;
        }
    }
}
