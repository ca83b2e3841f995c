/*
 * Entity for one account reload: when, how much, the payment type and its transaction id, with
 * ProcessedDate null until set.
 */
using System;

namespace Kiosk.Database
{
    public class Reload
    {
        public int Id { get; set; }
        public string TransactionId { get; set; }
        public DateTime TransactionDate { get; set; }
        public decimal ReloadAmount { get; set; }
        public PaymentType PaymentTypeId { get; set; }
        public string PaymentTransactionId { get; set; }
        public DateTime? ProcessedDate { get; set; }
    }
}
