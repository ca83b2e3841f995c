using System;

namespace Kiosk.Database
{
    /// <summary>
    /// Offline balance of a stored-value account, keyed by the SHA-256 hex of its card number.
    /// </summary>
    public class Balance
    {
        public int Id { get; set; }
        public string Hash { get; set; }
        public string AccountId { get; set; }
        public decimal Amount { get; set; }
        /// <summary>
        /// JSON of the account's attributes.
        /// </summary>
        public string Attributes { get; set; }
        public DateTime Created { get; set; }
        public DateTime LastUpdated { get; set; }
    }
}
