/*
 * Reads the configured client type and builds the matching credit handler client, handing it
 * devices from the device service and, for most types, the credit handler service and kiosk
 * configuration.
 */
using DeviceService;
using DeviceService.Devices;
using Kiosk.Configuration;
using NLog;

namespace CreditHandler
{
    public static class CreditHandlerClient
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The client named by the CreditHandler.Client setting, built on the devices already
        /// added to the device service; Demo (the default) is the mock client.
        /// </summary>
        public static iCreditHandlerClient Factory(iDeviceService deviceService, iCreditHandlerService creditHandlerService, KioskConfiguration kioskConfiguration)
        {
            logger.Info("CreditHandlerClient Factory - creating client " + kioskConfiguration.CreditHandlerClient.ToString());
            // Fetched before the switch because both the USAT branch and the default mock take it;
            // the other branches ignore it.
            var msr = deviceService.GetDevice<iMagneticStripeReader>();

            switch (kioskConfiguration.CreditHandlerClient)
            {
                // Both USAT types fall through to one constructor call.
                case creditHandlerClientTypes.USAT:
                case creditHandlerClientTypes.USATMoneris:
                    return new USAT(msr, creditHandlerService, kioskConfiguration);
                case creditHandlerClientTypes.Heartland:
                    return new Heartland(kioskConfiguration, creditHandlerService);
                case creditHandlerClientTypes.Nayax:
                    return new Nayax(deviceService.GetDevice<iNayaxTerminal>(), kioskConfiguration);
                // Castles and Lynk both take the Castles terminal and a new Heartland client of
                // their own, so each call to Factory builds a fresh one.
                case creditHandlerClientTypes.Castles:
                    return new CastlesPay(deviceService.GetDevice<iCastlesTerminal>(), creditHandlerService, new Heartland(kioskConfiguration, creditHandlerService), kioskConfiguration);
                case creditHandlerClientTypes.Lynk:
                    return new Swipe(deviceService.GetDevice<iCastlesTerminal>(), creditHandlerService, new Heartland(kioskConfiguration, creditHandlerService), kioskConfiguration);
                // Any type not listed above, not just Demo, gives the mock.
                default:
                    return new MockCreditHandlerClient(msr);
            }
        }
    }
}
