namespace DeviceService.Devices
{
    public enum CardType
    {
        Purchase,
        StoredValue,
        Credit,
        PrepaidVisaMastercard,
        StoredValueCreditCard,
        Card,
        ChipAndPin,
        CASH,
        MORE_CARD,
        MO_CREDIT
    }

    /// <summary>
    /// Each name is also the language key of the message shown for it.
    /// </summary>
    public enum CardReadErrorTypes
    {
        INVALID_CARD_DETECTED
    }
}
