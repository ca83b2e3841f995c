using System;
using System.Collections.Generic;

namespace MiddlewareService
{
    /// <summary>
    /// One cash collection: the bills stamped with one collection time, counted by denomination.
    /// </summary>
    public class CollectionDTO
    {
        public DateTimeOffset CollectionDateOffset { get; set; }
        /// <summary>
        /// The collection time in Unix seconds.
        /// </summary>
        public string TransactionId { get; set; }
        public List<CollectionDenominationDTO> Denominations { get; set; } = new List<CollectionDenominationDTO>();
    }

    public class CollectionDenominationDTO
    {
        public decimal Denomination { get; set; }
        public int Quantity { get; set; }
    }
}
