/*
 * Entity for one accepted bill: its denomination, when and in which transaction it came in, and
 * when it was collected and processed.
 */
using System;

namespace Kiosk.Database
{
    public class Bill
    {
        public int Id { get; set; }
        public decimal Denomination { get; set; }
        public DateTime AcceptedDate { get; set; }
        public string TransactionId { get; set; }
        public DateTime? CollectionDate { get; set; }
        public DateTime? ProcessedDate { get; set; }
    }
}
