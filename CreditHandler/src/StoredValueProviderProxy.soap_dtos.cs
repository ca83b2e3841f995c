namespace CreditHandler
{
    /// <summary>
    /// Property names use the provider's snake_case field names and must match them exactly.
    /// </summary>
    public class AccountDetailsDto
    {
        public string account_Id { get; set; }
        public bool active { get; set; }
        public string[] aliases { get; set; }
        public decimal available_balance { get; set; }
        public decimal current_balance { get; set; }
        public int points_balance { get; set; }
    }
    public class PurchaseDto
    {
        public string card_number { get; set; }
        public string device_serial_number { get; set; }
        public string external_reference_id { get; set; }
        public ItemDto[] items { get; set; }
    }
}
