/*
 * Entities for one sale and its items. A Sale holds the payment type, tiered pricing label, totals
 * by kind and a ProcessedDate left null until set; each SaleItem keeps its own product code, name,
 * price parts and four tax rates, ids and amounts, with no link to a Product row.
 */
using System;
using System.Collections.Generic;

namespace Kiosk.Database
{
    public class Sale
    {
        public int Id { get; set; }
        public string TransactionId { get; set; }
        public DateTime TransactionDate { get; set; }
        public PaymentType PaymentTypeId { get; set; }
        public string TieredPricing { get; set; }
        public decimal ProductTotal { get; set; }
        public decimal FeeTotal { get; set; }
        public decimal DiscountTotal { get; set; }
        public decimal DepositTotal { get; set; }
        public decimal TaxTotal { get; set; }
        public decimal GrandTotal { get; set; }
        public DateTime? ProcessedDate { get; set; }

        /// <summary>
        /// Starts empty so items can be added before saving; with lazy loading off, a Sale read
        /// back has items only when they are included.
        /// </summary>
        public List<SaleItem> SaleItems { get; set; } = new List<SaleItem>();
    }

    public class SaleItem
    {
        public int Id { get; set; }
        public int SaleId { get; set; }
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
        public string TaxId1 { get; set; }
        public string TaxId2 { get; set; }
        public string TaxId3 { get; set; }
        public string TaxId4 { get; set; }
    }
}
