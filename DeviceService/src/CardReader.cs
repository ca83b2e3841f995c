using Kiosk.Configuration;
using LanguageService;
using System;

namespace DeviceService.Devices
{
    /// <summary>
    /// The magnetic stripe reader under the name the screens use: CardRead is MagstripeScanned.
    /// </summary>
    public interface iCardReader : iMagneticStripeReader
    {
        event EventHandler<CardData> CardRead;
        event EventHandler<CardReadErrorTypes> CardReadError;
    }

    public static class CardReader
    {
        /// <summary>
        /// The reader MagneticStripeReader.Factory picks, so one object is found both as
        /// iCardReader and as iMagneticStripeReader.
        /// </summary>
        public static iCardReader Factory(KioskConfiguration kioskConfiguration, iDeviceService deviceService, iLanguageService languageService)
        {
            return (iCardReader)MagneticStripeReader.Factory(kioskConfiguration, deviceService);
        }
    }

    public class MockCardReader : MockMagneticStripeReader
    {
    }
}
