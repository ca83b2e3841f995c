namespace SessionService
{
    /// <summary>
    /// Alert subjects the activities send through ActivityAlert, by name.
    /// </summary>
    public enum AlertType
    {
        TransactionWentOffline,
        CashReloadFailure
    }
}
