using System;

namespace MiddlewareService
{
    /// <summary>
    /// A stored-value top-up as posted to the back office.
    /// </summary>
    public class ReloadDTO
    {
        public DateTimeOffset TransactionDateOffset { get; set; }
        public string TransactionId { get; set; }
        public decimal ReloadAmount { get; set; }
        public string PaymentTransactionId { get; set; }
        /// <summary>
        /// Kiosk.Database.PaymentType value.
        /// </summary>
        public int PaymentTypeId { get; set; }
    }
}
