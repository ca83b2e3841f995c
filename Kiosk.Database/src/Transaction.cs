/*
 * Plain data record of a transaction with no behaviour of its own; every field is a settable
 * property, and string fields stay null until assigned.
 */
using System;

namespace Kiosk.Database
{
    public class Transaction
    {
        public int Id { get; set; }

        public string TransactionId { get; set; }

        public string TransactionId2 { get; set; }

        public DateTime TransactionDate { get; set; }

        public string TransactionType { get; set; }

        public string TransactionMethod { get; set; }

        public string CardSwipeData { get; set; }

        public string TransactionData { get; set; }

        public string TransactionResult { get; set; }

        public string SaleData { get; set; }

        public string StoredValueInfo { get; set; }

        /// <summary>
        /// Decimal keeps money amounts exact, avoiding binary floating-point rounding.
        /// </summary>
        public decimal ReloadAmount { get; set; }

        public string Barcode { get; set; }

        public string Token { get; set; }

        public int ReloadTransactionId { get; set; }

        public int NumberOfAttempts { get; set; }

        public bool Offline { get; set; }

        public bool InsufficientFunds { get; set; }

        /// <summary>
        /// Until assigned this holds DateTime.MinValue, so a record whose attempt time was never
        /// set reads as year one.
        /// </summary>
        public DateTime LastAttempt { get; set; }

        public string Status { get; set; }
    }
}
