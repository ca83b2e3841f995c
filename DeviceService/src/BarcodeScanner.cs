/*
 * Picks the barcode scanner driver named by the kiosk configuration, so callers get an
 * iBarcodeScanner without knowing which hardware class backs it, and a mock whenever no real
 * driver can be built.
 */
using Kiosk.Configuration;
using System;

namespace DeviceService.Devices
{
    public static class BarcodeScanner
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Always returns a scanner. Unknown configuration or a constructor exception yields
        /// MockBarcodeScanner, with an alert logged.
        /// </summary>
        public static iBarcodeScanner Factory(KioskConfiguration kioskConfiguration, iDeviceService deviceService)
        {
            iBarcodeScanner barcodeScanner = null;          

            logger.Info($"BarcodeScannerService loading config, selecting device {kioskConfiguration.BarcodeScanner}");

            try
            {
               
                // Only the constructors run inside this try, and Start is not called here, so
                // errors raised later when the returned scanner is started do not turn it into the
                // mock.
                switch (kioskConfiguration.BarcodeScanner)
                {
                    case barcodeScannerTypes.Newland:
                        // The false argument is passed to NewlandFM430 as is.
                        barcodeScanner = new NewlandFM430(false);                       
                        break;
                    case barcodeScannerTypes.Motorola:
                        barcodeScanner = new Motorola();
                        break;
                    case barcodeScannerTypes.Jadak:
                        barcodeScanner = new JadakJE223();
                        break;
                    // None and mock both select the mock without any alert, unlike an unrecognized
                    // value in the default case.
                    case barcodeScannerTypes.None:
                    case barcodeScannerTypes.mock:
                        barcodeScanner = new MockBarcodeScanner();
                        break;
                    default:
                        barcodeScanner = new MockBarcodeScanner();
                        logger.Error(deviceService.CreateDeviceServiceAlert("DeviceAlert", $"BarcodeScanner ConfigFailure - Configuration unrecognized {kioskConfiguration.BarcodeScanner}"));
                        break;
                }
            }
            catch (Exception ex)
            {
                // A constructor that throws leaves barcodeScanner null, so this reassignment is
                // what keeps the factory from returning null.
                barcodeScanner = new MockBarcodeScanner();
                logger.Error(ex, deviceService.CreateDeviceServiceAlert("DeviceAlert", "BarcodeScanner Failure - Failed to initialize"));
            }

            return barcodeScanner;
        }
    }
}
