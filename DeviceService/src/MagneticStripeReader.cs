/*
 * Builds the card reader named by the kiosk configuration and hands back an iMagneticStripeReader.
 * The chosen type is logged before anything is constructed. Failures are reported as alerts built
 * by the device service and written through this class's logger.
 */
using Kiosk.Configuration;
using System;

namespace DeviceService.Devices
{
    public static class MagneticStripeReader
    {
        private readonly static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private const string serviceName = "MagneticStripeReader";

        /// <summary>
        /// Never returns null. An unrecognized setting or a throwing constructor yields
        /// MockCardReader with an alert logged; None selects the mock without an alert.
        /// </summary>
        public static iMagneticStripeReader Factory(KioskConfiguration kioskConfiguration, iDeviceService deviceService)
        {
            // Every switch branch and the catch assign this, so the null initial value is never
            // returned.
            iMagneticStripeReader device = null;
            logger.Info($"{serviceName} loading config, selecting device {kioskConfiguration.MagneticStripeReader}");

            try
            {
                // Hardware lookup happens inside these constructors; HeartlandE3, for example,
                // searches for its USB device and port while being constructed.
                switch (kioskConfiguration.MagneticStripeReader)
                {
                    case magneticStripeReaderTypes.Dynascan:
                        device = new Dynascan();
                        break;

                    case magneticStripeReaderTypes.HeartlandE3:
                        device = new HeartlandE3();
                        break;

                    case magneticStripeReaderTypes.Ingenico:
                        device = new IngenicoUC285();
                        break;

                    case magneticStripeReaderTypes.None:
                        device = new MockCardReader();
                        break;

                    default:
                        device = new MockCardReader();
                        // The alert text carries the raw setting value, so the unrecognized entry
                        // can be identified from the log.
                        logger.Error(deviceService.CreateDeviceServiceAlert("DeviceAlert", $"{serviceName} ConfigFailure - Configuration unrecognized {kioskConfiguration.MagneticStripeReader}"));
                        break;
                }
            }
            catch (Exception ex)
            {
                // Reached when a device constructor throws, as HeartlandE3 does when no reader or
                // port is found.
                device = new MockCardReader();
                // Unlike the default branch, this message omits the configured type, but the
                // exception is attached to the log entry.
                logger.Error(ex, deviceService.CreateDeviceServiceAlert("DeviceAlert", "MagneticStripeReader Failure - Failed to initialize"));
            }

            return device;
        }
    }
}
