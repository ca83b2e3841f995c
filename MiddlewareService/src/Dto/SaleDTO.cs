/*
 * Carries one sale to the back office. SaleDTO holds the transaction's header and its SaleItemDTO
 * lines, and MiddlewareClient.PostSales sends a list of them as JSON written by Newtonsoft, with
 * member names as written here.
 */
using System;
using System.Collections.Generic;

namespace MiddlewareService
{
    /// <summary>
    /// A sale as posted to the back office. Kiosk.Database.MessageExtension writes the same
    /// member names into Message.Sale, which is read back as this class.
    /// </summary>
    public class SaleDTO
    {
        /// <summary>
        /// Being a DateTimeOffset, the time keeps the kiosk's UTC offset along with the local clock
        /// reading.
        /// </summary>
        public DateTimeOffset TransactionDateOffset { get; set; }
        public string TransactionId { get; set; }
        public string TieredPricing { get; set; }
        /// <summary>
        /// Kiosk.Database.PaymentType value.
        /// </summary>
        public int PaymentTypeId { get; set; }
        public decimal GrandTotal { get; set; }
        /// <summary>
        /// Starts as an empty list, so a sale that is built, or read back, with no SaleItems member
        /// serializes as [] rather than null.
        /// </summary>
        public List<SaleItemDTO> SaleItems { get; set; } = new List<SaleItemDTO>();
    }

    public class SaleItemDTO
    {
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public string ScannedBarcode { get; set; }
        public int Quantity { get; set; }
        public decimal Price { get; set; }
        public decimal Fee { get; set; }
        public decimal Discount { get; set; }
        public decimal Deposit { get; set; }
        public decimal Tax1 { get; set; }
        public decimal Tax2 { get; set; }
        public decimal Tax3 { get; set; }
        public decimal Tax4 { get; set; }
        public decimal TaxRate1 { get; set; }
        public decimal TaxRate2 { get; set; }
        public decimal TaxRate3 { get; set; }
        public decimal TaxRate4 { get; set; }
        public string TaxID1 { get; set; }
        public string TaxID2 { get; set; }
        public string TaxID3 { get; set; }
        public string TaxID4 { get; set; }
    }
}
