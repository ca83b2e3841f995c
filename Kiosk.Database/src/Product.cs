using System.ComponentModel.DataAnnotations.Schema;

namespace Kiosk.Database
{
    public class Product
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Area { get; set; }
        public decimal Price { get; set; }
        public decimal Fee { get; set; }
        public decimal Discount { get; set; }
        public decimal Deposit { get; set; }
        public decimal TaxRate1 { get; set; }
        public decimal TaxRate2 { get; set; }
        public decimal TaxRate3 { get; set; }
        public decimal TaxRate4 { get; set; }
        public string TaxID1 { get; set; }
        public string TaxID2 { get; set; }
        public string TaxID3 { get; set; }
        public string TaxID4 { get; set; }
        /// <summary>
        /// JSON of a HotButton; empty when the product has no hot button.
        /// </summary>
        public string HotButton { get; set; }
        /// <summary>
        /// Comma-separated list of the barcodes that scan to this product.
        /// </summary>
        public string Barcodes { get; set; }
        public bool TempLock { get; set; }

        // Per-unit tax amounts, from the taxable unit price and each rate.
        [NotMapped]
        public decimal Tax1 => (Price + Fee - Discount) * TaxRate1;
        [NotMapped]
        public decimal Tax2 => (Price + Fee - Discount) * TaxRate2;
        [NotMapped]
        public decimal Tax3 => (Price + Fee - Discount) * TaxRate3;
        [NotMapped]
        public decimal Tax4 => (Price + Fee - Discount) * TaxRate4;
    }
}
