namespace DeviceService.Devices
{
    /// <summary>
    /// What the payment client makes of a swipe: Unknown until it has looked, a stored-value card,
    /// a credit card, or CASH (the Demo client's label for every swipe).
    /// </summary>
    public enum CardType
    {
        Unknown,
        StoredValue,
        Credit,
        CASH
    }

    /// <summary>
    /// Each name is also the language key of the message shown for it.
    /// </summary>
    public enum CardReadErrorTypes
    {
        INVALID_CARD_DETECTED
    }
}
