namespace USATCardManager
{
    /// <summary>
    /// A card sign-up as the registration screens collect it. The account is named by either
    /// EmailAddress or MobileNumber, as CommunicationType says; the other one is empty.
    /// </summary>
    public class CardRegistration
    {
        public string CardNumber { get; set; }
        public string CardSecurityCode { get; set; }
        public CardRegistrationCommunicationType CommunicationType { get; set; }
        public string EmailAddress { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string MobileNumber { get; set; }
        public string Password { get; set; }
    }
}
