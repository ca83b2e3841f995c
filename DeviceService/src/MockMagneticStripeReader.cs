/*
 * Stands in for a card reader without hardware. Nothing happens until a test or caller invokes
 * OnMagstripeScanned or OnCardReadError, which raise the reader events with fixed data.
 */
using System;

namespace DeviceService.Devices
{
    public class MockMagneticStripeReader : DeviceAbstract, iCardReader
    {
        public event EventHandler<CardData> MagstripeScanned;
        /// <summary>
        /// Adding or removing a CardRead handler subscribes to or unsubscribes from
        /// MagstripeScanned, so both event names receive the same scans.
        /// </summary>
        public event EventHandler<CardData> CardRead { add { MagstripeScanned += value; } remove { MagstripeScanned -= value; } }
        public event EventHandler<CardReadErrorTypes> CardReadError;
        /// <summary>
        /// Raises MagstripeScanned with fixed track strings. Only KeySerialNumber changes: it is
        /// set to the current Unix time in seconds, so two calls within the same second carry
        /// identical data.
        /// </summary>
        public void OnMagstripeScanned()
        {
            MagstripeScanned?.Invoke(this, new CardData
            {
                Track1 = "A2F1AB502976A52D86839D5AB7D1C87AD4CB264DABA2861B983A21A8373461010C957EA1F864269A658FB81A7994C78116C94102F05C2295",
                Track1Masked = "%B405501******1111^CHASE PAYMENTECH^1812***************?",
                Track2 = "47E29A1E0E8C23C2A79B0DFED599B7E9C19824476912B96D24ACC58A9CD937183E2EA7033B89075B",
                Track2Masked = ";405501******1111=1812****************?",
                Track3 = string.Empty,
                Track3Masked = string.Empty,
                KeySerialNumber = new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds().ToString()
            });
        }

        /// <summary>
        /// Test hook that raises a card read error, by default an invalid card.
        /// </summary>
        public void OnCardReadError(CardReadErrorTypes error = CardReadErrorTypes.INVALID_CARD_DETECTED)
        {
            CardReadError?.Invoke(this, error);
        }

        public string GetManufacturer()
        {
            return "Mock";
        }

        public string GetSerialNumber()
        {
            return "01234567890";
        }

        public string GetMfgSerialNumber()
        {
            return "00000000";
        }
    }
}
