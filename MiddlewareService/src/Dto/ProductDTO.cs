using System.Collections.Generic;

namespace MiddlewareService
{
    /// <summary>
    /// A product as the back office sends it; the fields are copied onto Kiosk.Database.Product.
    /// </summary>
    public class ProductDTO
    {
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
        /// JSON of a HotButton, stored as it is.
        /// </summary>
        public string HotButton { get; set; }
        public List<string> Barcodes { get; set; }
    }
}
