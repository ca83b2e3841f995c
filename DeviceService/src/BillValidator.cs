/*
 * Chooses the bill validator from the BillValidatorReader setting and always returns one: an
 * AE281U5M for its setting, and a MockBillValidator for every other case.
 */
using Kiosk.Configuration;
using System;

namespace DeviceService.Devices
{
    public static class BillValidator
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public static iBillValidator Factory(KioskConfiguration kioskConfiguration, iDeviceService deviceService)
        {
            iBillValidator billValidator = null;

            logger.Info($"BillValidator loading config, selecting device {kioskConfiguration.BillValidatorReader}");

            try
            {
                // None and mock both give the mock without any alert. An unrecognised value also
                // gives the mock, and logs the alert text built by CreateDeviceServiceAlert.
                switch (kioskConfiguration.BillValidatorReader)
                {
                    case billValidatorTypes.None:
                    case billValidatorTypes.mock:
                        billValidator = new MockBillValidator();
                        break;
                    case billValidatorTypes.AE2812U5M:
                        
                        
                        billValidator = new AE281U5M(kioskConfiguration);
                        break;                             
                    default:
                        billValidator = new MockBillValidator();
                        logger.Error(deviceService.CreateDeviceServiceAlert("DeviceAlert", $"BillValidator ConfigFailure - Configuration unrecognized {kioskConfiguration.BillValidatorReader}"));
                        break;
                }
            }
            catch (Exception ex)
            {
                // A constructor failure, such as no validator found on USB, falls back to the mock
                // as well, so callers never receive null.
                billValidator = new MockBillValidator();
                logger.Error(ex, deviceService.CreateDeviceServiceAlert("DeviceAlert", "BillValidator Failure - Failed to initialize"));
            }

            return billValidator;
        }
    }
}
