/*
 * Exercises ShoppingCartService and its cart extensions in memory, built only from a
 * KioskConfiguration. The tests cover merging scans into lines, unit and line removal with its
 * confirmation event, amount and quantity limits that undo the offending add, totals with fees,
 * discounts, deposits, taxes and tiered pricing, and turning lines into sale items.
 */
using System.Collections.Generic;
using System.Linq;
using Kiosk.Configuration;
using Kiosk.Database;
using ShoppingCartService;
using Xunit;

namespace Kiosk.Tests
{
    public class ShoppingCartTests
    {
        /// <summary>
        /// Water carries every price component; Chips carries only a price. The totals test relies
        /// on Water's figures, 2.00 + 0.10 fee − 0.50 discount = 1.60 per unit, with 5% tax on
        /// that.
        /// </summary>
        private static readonly Product Water = new Product { Id = 1, Code = "W", Name = "Water", Price = 2.00m, Fee = 0.10m, Discount = 0.50m, Deposit = 0.05m, TaxRate1 = 0.05m, TaxID1 = "GST" };
        private static readonly Product Chips = new Product { Id = 2, Code = "C", Name = "Chips", Price = 1.00m };

        /// <summary>
        /// Limits default to 0, and the first test's adds go through with those defaults.
        /// </summary>
        private static ShoppingCartService.ShoppingCartService Cart(decimal maxAmount = 0, ushort maxQuantity = 0)
        {
            return new ShoppingCartService.ShoppingCartService(new KioskConfiguration { ShoppingCartMaxAmount = maxAmount, ShoppingCartMaxQuantity = maxQuantity });
        }

        [Fact]
        public void ProductsAreAddedAndRemovedByLineAndUnit()
        {
            var cart = Cart();
            ShoppingCartItem confirm = null;
            cart.ConfirmRemoval += (s, item) => confirm = item;

            cart.AddItem(Water, "111");
            cart.AddItem(Chips, "222");
            cart.AddItem(Water, "333");
            // Lines come back as C then W even though Water was added first, so the order is not
            // insertion order. The second Water add joins the first line, keeping the first
            // scanned barcode, 111.
            Assert.Equal(new[] { "C", "W" }, cart.GetShoppingCart().Select(x => x.Product.Code));
            Assert.Equal(2, cart.GetShoppingCart().Last().Quantity);
            Assert.Equal("111", cart.GetShoppingCart().Last().ScannedBarcode);

            // With quantity 2, removing one unit just lowers the count and raises no confirmation.
            cart.RemoveItem(Water, true);
            Assert.Equal(1, cart.GetShoppingCart().Single(x => x.Product.Id == 1).Quantity);
            Assert.Null(confirm);

            // At quantity 1, the unit removal raises ConfirmRemoval with the line instead of
            // dropping it, so the cart still has both lines.
            cart.RemoveItem(Water, true);
            Assert.Same(Water, confirm.Product);
            Assert.Equal(2, cart.GetShoppingCart().Count);

            cart.RemoveAllItem(Water);
            // The cart can check out while any line remains, and cannot once it is empty.
            Assert.True(cart.CanCheckout());
            cart.EmptyCart();
            Assert.False(cart.CanCheckout());
        }

        [Fact]
        public void AnAddPastTheLimitsIsUndoneWithItsEvent()
        {
            var cart = Cart(maxAmount: 3.00m, maxQuantity: 2);
            string amount = null, quantity = null;
            cart.ShoppingCartMaxAmountExceeded += (s, e) => amount = e;
            cart.ShoppingCartMaxQuantityExceeded += (s, e) => quantity = e;

            cart.AddItem(Chips);
            cart.AddItem(Chips);
            // The third Chips goes past the limit of 2, raises the quantity event and is taken
            // back, leaving 2.
            cart.AddItem(Chips);
            Assert.NotNull(quantity);
            Assert.Equal(2, cart.GetShoppingCart().Single().Quantity);

            // Water's price alone would bring the cart to 4.00, past 3.00, so the add raises the
            // amount event and Water is not kept.
            cart.AddItem(Water);
            Assert.NotNull(amount);
            Assert.DoesNotContain(cart.GetShoppingCart(), x => x.Product.Id == 1);
        }

        [Fact]
        public void TotalsCarryFeesDiscountsDepositsTaxesAndTieredPricing()
        {
            var items = new List<ShoppingCartItem> { new ShoppingCartItem { Product = Water, Quantity = 3 }, new ShoppingCartItem { Product = Chips, Quantity = 1 } };

            var total = items.GetShoppingCartTotal(new KioskConfiguration());
            Assert.Equal(4, total.TotalItems);
            // 3 × 1.60 for Water plus 1.00 for Chips gives 5.80, so fees and discounts are already
            // inside TotalProducts. Tax is 0.08 a unit, 0.24 in all, and 5.80 + 0.15 deposits +
            // 0.24 taxes = 6.19.
            Assert.Equal(5.80m, total.TotalProducts);
            Assert.Equal(0.30m, total.TotalFees);
            Assert.Equal(1.50m, total.TotalDiscounts);
            Assert.Equal(0.15m, total.TotalDeposits);
            Assert.Equal(0.24m, total.TotalTaxes);
            Assert.Equal(6.19m, total.Total);

            var tiered = items.GetShoppingCartTotal(new KioskConfiguration { TieredPricingFee = 10, TieredPricingType = tieredPricingTypes.tiered, TieredPricingFeeType = tieredPricingFeeTypes.percentage });
            // 0.70 is 10% of the 7.00 in list prices. Total rises by 0.73, which fits 5% tax on
            // Water's extra 0.20 a unit, 0.03 for three.
            Assert.Equal(0.70m, tiered.TieredFee);
            Assert.Equal(6.92m, tiered.Total);

            var discount = items.GetShoppingCartTotal(new KioskConfiguration { TieredPricingFee = 0.25m, TieredPricingType = tieredPricingTypes.cashDiscount, TieredPricingFeeType = tieredPricingFeeTypes.Fixed });
            // A fixed cash discount of 0.25 counts once per unit: 4 × 0.25 = 1.00. An empty cart
            // totals 0.
            Assert.Equal(1.00m, discount.TieredDiscount);
            Assert.Equal(0m, items.Take(0).ToList().GetShoppingCartTotal(new KioskConfiguration()).Total);
        }

        [Fact]
        public void TheCartBecomesSaleItems()
        {
            var items = new List<ShoppingCartItem> { new ShoppingCartItem { Product = Water, Quantity = 3, ScannedBarcode = "111" } }.ToSaleItems();

            var item = items.Single();
            Assert.Equal("W", item.ProductCode);
            Assert.Equal(3, item.Quantity);
            Assert.Equal("111", item.ScannedBarcode);
            Assert.Equal("GST", item.TaxId1);
            // Tax1 is 0.08, the tax on one unit (1.60 × 5%), although the line holds 3.
            Assert.Equal(0.08m, item.Tax1);
        }
    }
}
