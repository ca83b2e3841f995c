namespace CreditHandler
{
    // JSON bodies of the TalveNo stored-value REST service (base CreditHandler.Heartland.TalveNoUri);
    // property names are the service's snake_case field names.

    public class ItemDto
    {
        public string barcode { get; set; }
        public decimal price { get; set; }
        public decimal deposit { get; set; }
        public string description { get; set; }
        public decimal tax { get; set; }
        public int quantity { get; set; }
    }

    /// <summary>
    /// POST migrate/load; load_type is "cash" or "card".
    /// </summary>
    public class ReloadDto
    {
        public string card_number { get; set; }
        public string external_reference_id { get; set; }
        public decimal amount { get; set; }
        public string device_serial_number { get; set; }
        public string load_type { get; set; }
    }

    /// <summary>
    /// Answer to migrate/purchase and migrate/load.
    /// </summary>
    public class PurchaseResponseDto
    {
        public long transaction_id { get; set; }
        public string account_id { get; set; }
        public decimal new_available_balance { get; set; }
        public int new_points_balance { get; set; }
    }

    /// <summary>
    /// Body of a non-2xx answer (TalveNo and Nayax Lynx).
    /// </summary>
    public class DeclinedResponseDto
    {
        public string code { get; set; }
        public string message { get; set; }
    }

    /// <summary>
    /// POST migrate/redeem/promotion, for a card number or a barcode (oan).
    /// </summary>
    public class RedeemPromoCodeDto
    {
        public string promo_code { get; set; }
        public string card { get; set; }
        public string oan { get; set; }
    }

    public class RedeemPromoCodeResponseDto
    {
        public string redeemed_code { get; set; }
        public decimal redeemed_credit { get; set; }
        public decimal new_balance { get; set; }
        public long transaction_id { get; set; }
    }

    /// <summary>
    /// POST migrate/reversal of an earlier transaction.
    /// </summary>
    public class ReversalDto
    {
        public string external_reference_id { get; set; }
        public string original_external_reference_id { get; set; }
        public string original_transaction_type { get; set; }
        public string device_serial_number { get; set; }
    }

    public class ReversalResponseDto
    {
        public long transaction_id { get; set; }
        public decimal net_transaction_amount { get; set; }
        public decimal new_available_balance { get; set; }
    }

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

namespace DTO
{
    // Named by a using in Nayax.cs; holds no types.
}
