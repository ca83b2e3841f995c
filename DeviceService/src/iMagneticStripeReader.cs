/*
 * Defines the data a card swipe produces and the reader interface that raises it. Contactless
 * starts false. HeartlandE3 fills KeyTransmissionBlock, while MockMagneticStripeReader fills
 * KeySerialNumber and the Track3 fields.
 */
using System;

namespace DeviceService.Devices
{
    public class CardData
    {
        public bool Contactless { get; set; } = false;
        public string Track1 { get; set; }
        public string Track1Masked { get; set; }
        public string Track2 { get; set; }
        public string Track2Masked { get; set; }
        public string Track3 { get; set; }
        public string Track3Masked { get; set; }
        public string KeySerialNumber { get; set; }
        public string KeyTransmissionBlock { get; set; }
        public CardType CardType { get; set; }
    }

    public interface iMagneticStripeReader : iDevice
    {
        event EventHandler<CardData> MagstripeScanned;
        string GetManufacturer();
        string GetSerialNumber();
        string GetMfgSerialNumber();
    }
}
