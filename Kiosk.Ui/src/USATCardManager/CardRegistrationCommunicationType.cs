namespace USATCardManager
{
    /// <summary>
    /// How the service reaches the new card holder.
    /// </summary>
    public enum CardRegistrationCommunicationType
    {
        Email,
        Mobile
    }
}
