/*
 * Only carries the figures; no property is computed or checked here, so Total and the other totals
 * stay consistent only as far as the code filling them keeps them so.
 */
namespace CreditHandler.Helpers
{
    /// <summary>
    /// The totals GetSaleTotal works out for a transaction's sale.
    /// </summary>
    public class SaleTotal
    {
        public int TotalItems { get; set; }
        public decimal TotalProducts { get; set; }
        public decimal SubTotal { get; set; }
        public decimal TotalDiscounts { get; set; }
        public decimal TotalFees { get; set; }
        public decimal TotalDeposits { get; set; }
        public decimal TaxRate { get; set; }
        public bool MultipleTaxRates { get; set; }
        public decimal TotalTaxes { get; set; }
        public decimal Total { get; set; }
    }
}
