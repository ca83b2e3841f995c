/*
 * Keeps a kiosk cart as an observable list with one line per product Id and a unit count on each
 * line, and prices it. AddItem adds one unit, then prices a snapshot through the
 * GetShoppingCartTotal extension. If a configured maximum amount or unit count is then exceeded,
 * AddItem takes the unit back out with RemoveItem and raises the matching event. The extension
 * methods work on list snapshots from GetShoppingCart, turning them into sale items or a
 * ShoppingCartTotal built from products, deposits, four tax rates and an optional tiered fee or
 * cash discount.
 */
using ConfigurationService;
using Kiosk.Configuration;
using Kiosk.Database;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ShoppingCartService
{
    public class ShoppingCartService : iShoppingCartService
    {
        #region Properties

        /// <summary>
        /// Log prefix used only by the info messages in AddItem and RemoveItem; the other messages
        /// spell the text out themselves.
        /// </summary>
        private const string SERVICE_NAME = "Shopping Cart Service";

        //From Config
        private KioskConfiguration configuration;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        #endregion Properties

        #region Events

        public event EventHandler<string> ShoppingCartCancelled;

        public event EventHandler<string> ShoppingCartMaxAmountExceeded;

        public event EventHandler<string> ShoppingCartMaxQuantityExceeded;

        /// <summary>
        /// Raised by RemoveItem(product, true) in place of removing a line's last unit, with the
        /// line still in the cart.
        /// </summary>
        public event EventHandler<ShoppingCartItem> ConfirmRemoval;

        #endregion Events

        /// <summary>
        /// A value of zero or less turns the amount check in AddItem off, because the check
        /// requires a value above 0.
        /// </summary>
        public decimal ShoppingCartMaxAmount { get; set; }

        /// <summary>
        /// Counts units, not lines, and a value of zero or less turns the check off. With a limit
        /// of 10 and lines of 4 and 6 units, the next unit added is undone.
        /// </summary>
        public decimal ShoppingCartMaxQuantity { get; set; }

        /// <summary>
        /// Holds at most one entry per product Id as long as lines are only added through AddItem,
        /// which merges repeat scans into the existing line.
        /// </summary>
        public ObservableCollection<ShoppingCartItem> ShoppingCart { get; set; }

        /// <summary>
        /// The limits are read once here, so assigning the properties later overrides the
        /// configured values for this instance.
        /// </summary>
        public ShoppingCartService(KioskConfiguration configuration)
        {
            ShoppingCart = new ObservableCollection<ShoppingCartItem>();
            ShoppingCartMaxAmount = configuration.ShoppingCartMaxAmount;
            ShoppingCartMaxQuantity = configuration.ShoppingCartMaxQuantity;
            this.configuration = configuration;
        }


        /// <summary>
        /// Needs no setup; the cart is ready once the constructor has run.
        /// </summary>
        public void Start()
        {
            
        }

        public void Stop()
        {
            EmptyCart();
        }

        public List<ShoppingCartItem> GetShoppingCart()
        {
            // Copies only the list, not its items, so changing Quantity on a returned item still
            // changes the live cart line.
            return ShoppingCart.ToList(); // Clone to prevent changes to collection
        }


        #region Item Logic

        public bool CanCheckout()
        {
            // True when at least one line exists; a line never stays in the cart at quantity 0
            // through RemoveItem, since its last unit drops the whole line.
            return GetShoppingCart().Any();
        }

        /// <summary>
        /// Adds a product to the shopping cart, barcode is the barcode that was scanned
        /// </summary>
        /// <param name="product"></param>
        public void AddItem(Product product, string scannedBarcode = null)
        {
            if (product != null)
            {
                // Lines are matched by Product.Id, not by reference, so two Product instances with
                // the same Id share one line.
                ShoppingCartItem cartItem = ShoppingCart.Where(i => i.Product.Id == product.Id).FirstOrDefault();

                // Check that the item isn't already in the cart, if it is not then add it
                // by default the quantity for a new item is 1.
                if (cartItem == null)
                {
                    // The barcode is recorded only when a line is first created; later scans of
                    // the same product keep the first barcode.
                    cartItem = new ShoppingCartItem() { Product = product, Quantity = 1, ScannedBarcode = scannedBarcode};
                    ShoppingCart.Add(cartItem);
                }
                else
                {
                    // Removing and re-adding the item makes the ObservableCollection raise change
                    // notifications for the new quantity, because ShoppingCartItem itself raises
                    // none; a side effect is that the line moves to the end.
                    ShoppingCart.Remove(cartItem);
                    cartItem.Quantity++;
                    ShoppingCart.Add(cartItem);
                }

                // Check max transaction amount
                if (ShoppingCartMaxAmount > 0 && GetShoppingCart().GetShoppingCartTotal(configuration).Total > ShoppingCartMaxAmount)
                {                    
                    // Undoes exactly one unit: a new line is dropped, and an existing line goes
                    // back to its previous quantity. This also writes a removal log entry.
                    RemoveItem(product);
                    // The "c" format uses the current culture's currency format.
                    this.ShoppingCartMaxAmountExceeded?.Invoke(this, "Adding item causes cart to exceed maximum amount of " + ShoppingCartMaxAmount.ToString("c"));
                    return;
                }

                // Check max quantity               
                if (ShoppingCartMaxQuantity > 0)
                {
                    // A rejected amount check returns before this point, so the unit check only
                    // runs on a cart that passed the amount limit.
                    var totalItems = GetShoppingCart().Sum(x => x.Quantity);

                    if (totalItems > ShoppingCartMaxQuantity)
                    {
                        RemoveItem(product);
                        ShoppingCartMaxQuantityExceeded?.Invoke(this, string.Format("Adding item causes cart to exceed maximum quantity of {0}", ShoppingCartMaxQuantity));
                        return;
                    }
                }

                // Reached only when both limit checks pass, so rejected additions log only the
                // removal.
                logger.Info(String.Format("{0} - Added ({1} x 1) to the cart, the current quantity in cart is: {2}", SERVICE_NAME, product?.Name, cartItem.Quantity));
                return;
            }

            // Log if null
            logger.Error("Shopping Cart Service - Attempted to add NULL product to cart");
        }

        /// <summary>
        /// Removes an individual quantity of a product from the cart. If the quantity delta is equal to 1 then item is removed.
        /// </summary>
        /// <param name="product"></param>
        public void RemoveItem(Product product)
        {
            // Make sure the product is not null
            if (product != null)
            {
                var cartItem = ShoppingCart.Where(i => i.Product.Id == product.Id).FirstOrDefault();

                //Make sure item exists in cart
                if (cartItem != null)
                {
                    // If only one item left in quantity and we are removing then remove product from shopping cart
                    if (cartItem.Quantity <= 1)
                        ShoppingCart.Remove(cartItem);
                    else
                    {
                        // Removal and re-adding again triggers collection notifications for the
                        // changed quantity.
                        ShoppingCart.Remove(cartItem);
                        cartItem.Quantity--;
                        ShoppingCart.Add(cartItem);
                    }
                }

                // Logged even when no line matched; the quantity then formats as empty. When the
                // last unit dropped the line, the printed quantity is still 1.
                logger.Info(String.Format("{0} - Removed ({1} x 1) from the cart, the current quantity is {2}", SERVICE_NAME, product?.Name, cartItem?.Quantity));
                return;
            }

            // Log if null
            logger.Error("Shopping Cart Service - Attempted to remove NULL product from cart");
        }

        public void RemoveItem(Product product, bool confirm)
        {
            // A null product gets no lookup here and is passed on to RemoveItem(product), which
            // logs the error.
            ShoppingCartItem cartItem = product == null ? null : ShoppingCart.Where(i => i.Product.Id == product.Id).FirstOrDefault();
            // Confirmation is requested only for the last unit; removing a unit from a line with
            // more than one unit proceeds without it.
            if (confirm && cartItem != null && cartItem.Quantity <= 1)
            {
                // The cart is left unchanged. Removing the line needs a further call such as
                // RemoveItem(product) or RemoveAllItem(product).
                ConfirmRemoval?.Invoke(this, cartItem);
                return;
            }
            RemoveItem(product);
        }

        /// <summary>
        /// Completly removes an product from the cart regardless of quantity.
        /// </summary>
        /// <param name="product"></param>
        public void RemoveAllItem(Product product)
        {
            // A null product is a precondition breach: with any lines present the lookup
            // dereferences it, while on an empty cart only the error below is logged.
            var cartItem = ShoppingCart.Where(i => i.Product.Id == product.Id).FirstOrDefault();

            if (cartItem != null)
            {
                ShoppingCart.Remove(cartItem);
                logger.Info("Shopping Cart Service - Removed all quantity of " + product?.Name + " from the cart");
            }
            else
            {
                logger.Error("Shopping Cart Service - Attempted to remove non-existant product from cart");
            }
        }

        /// <summary>
        /// Remove all items from the shopping cart. 
        /// </summary>
        public void EmptyCart()
        {
            // Clear raises one Reset notification rather than one per line.
            ShoppingCart.Clear();
            logger.Info("Shopping Cart Service - ShoppingCart has been emptied");
        }

        #endregion Item Logic
    }

    /// <summary>
    /// One cart line: a product and its unit count, which is at least 1 while it stays in the cart
    /// through AddItem and RemoveItem.
    /// </summary>
    public class ShoppingCartItem
    {
        public Product Product { get; set; }
        public int Quantity { get; set; }

        public string ScannedBarcode { get; set; }
    }

    /// <summary>
    /// A model class containing the current shopping cart economics 
    /// </summary>
    public class ShoppingCartTotal
    {
        /// <summary>
        /// The sum of quantities across lines, not the number of lines.
        /// </summary>
        public int TotalItems { get; set; }
        
        /// <summary>
        /// Price times quantity only, before fees and discounts.
        /// </summary>
        public decimal SubTotal { get; set; }

        /// <summary>
        /// Per unit, price plus fee minus discount, times quantity; this is the base that product
        /// taxes use.
        /// </summary>
        public decimal TotalProducts { get; set; }

        public decimal TotalDiscounts { get; set; }

        public decimal TotalDeposits { get; set; }

        /// <summary>
        /// The product fees plus any tiered fee.
        /// </summary>
        public decimal TotalFees { get; set; }

        /// <summary>
        /// The four product tax rates plus taxes on the tiered fee, rounded once to two places.
        /// </summary>
        public decimal TotalTaxes { get; set; }

        public decimal TaxRate { get; set; }

        public bool MultipleTaxRates { get; set; }

        public decimal TieredFee { get; set; }

        public decimal TieredFeeTaxes { get; set; }

        /// <summary>
        /// Filled only in cash-discount mode and not subtracted from Total by this code.
        /// </summary>
        public decimal TieredDiscount { get; set; }

        /// <summary>
        /// TotalProducts plus deposits plus any tiered fee plus the rounded taxes.
        /// </summary>
        public decimal Total { get; set; }

    }

    public static class ShoppingCartExtension
    {
        /// <summary>
        /// Produces one sale item per cart line, copying the product's pricing and four tax slots;
        /// every line must have a non-null Product.
        /// </summary>
        public static List<SaleItem> ToSaleItems(this List<ShoppingCartItem> shoppingCart)
        {
            return shoppingCart.Select(x => new SaleItem()
            {
                Quantity = x.Quantity,
                ScannedBarcode = x.ScannedBarcode,
                Deposit = x.Product.Deposit,
                Discount = x.Product.Discount,
                Fee = x.Product.Fee,
                Price = x.Product.Price,
                ProductCode = x.Product.Code,
                ProductName = x.Product.Name,
                Tax1 = x.Product.Tax1,
                TaxRate1 = x.Product.TaxRate1,
                TaxId1 = x.Product.TaxID1,
                Tax2 = x.Product.Tax2,
                TaxRate2 = x.Product.TaxRate2,
                TaxId2 = x.Product.TaxID2,
                Tax3 = x.Product.Tax3,
                TaxRate3 = x.Product.TaxRate3,
                TaxId3 = x.Product.TaxID3,
                Tax4 = x.Product.Tax4,
                TaxRate4 = x.Product.TaxRate4,
                TaxId4 = x.Product.TaxID4,
            }).ToList();
        }

        public static ShoppingCartTotal GetShoppingCartTotal(this List<ShoppingCartItem> shoppingCart, iConfigurationService configuration)
        {
            // The cast throws InvalidCastException for any iConfigurationService that is not a
            // KioskConfiguration.
            return shoppingCart.GetShoppingCartTotal((KioskConfiguration)configuration);
        }

        public static ShoppingCartTotal GetShoppingCartTotal(this List<ShoppingCartItem> shoppingCart, KioskConfiguration configuration)
        {
            ShoppingCartTotal total = new ShoppingCartTotal();

            // Calculate the totals from the items in the cart

            if (shoppingCart.Any())
            {
                total.TotalItems = shoppingCart.Sum(x => x.Quantity);

                // Example: price 2.00, fee 0.10, discount 0.20 and quantity 3 give (2.00 + 0.10 -
                // 0.20) * 3 = 5.70.
                total.TotalProducts = shoppingCart.Sum(x => (x.Product.Price + x.Product.Fee - x.Product.Discount) * x.Quantity);

                total.SubTotal = shoppingCart.Sum(x => x.Product.Price * x.Quantity);

                total.TotalDiscounts = shoppingCart.Sum(x => x.Product.Discount * x.Quantity);

                total.TotalFees = shoppingCart.Sum(x => x.Product.Fee * x.Quantity);

                total.TotalDeposits = shoppingCart.Sum(x => x.Product.Deposit * x.Quantity);

                // Taxes only apply to products, not deposits. Deposits are a separate fee
                total.TotalTaxes = shoppingCart.Sum(x => (x.Product.Price + x.Product.Fee - x.Product.Discount) * x.Product.TaxRate1 * x.Quantity);
                // Each rate is applied as a fraction to the same base, so with the 5.70 base and
                // TaxRate1 of 0.05 this slot adds 0.285. Rates of 0 contribute nothing.
                total.TotalTaxes = total.TotalTaxes + shoppingCart.Sum(x => (x.Product.Price + x.Product.Fee - x.Product.Discount) * x.Product.TaxRate2 * x.Quantity);
                total.TotalTaxes = total.TotalTaxes + shoppingCart.Sum(x => (x.Product.Price + x.Product.Fee - x.Product.Discount) * x.Product.TaxRate3 * x.Quantity);
                total.TotalTaxes = total.TotalTaxes + shoppingCart.Sum(x => (x.Product.Price + x.Product.Fee - x.Product.Discount) * x.Product.TaxRate4 * x.Quantity);

                // This is the total before taxes; the tiered fee and the rounded taxes are added
                // later.
                total.Total = total.TotalProducts + total.TotalDeposits;

                // The tiered and cash-discount blocks are exclusive because TieredPricingType
                // holds one value, and a fee of zero or less disables both.
                if (configuration.TieredPricingFee > 0 && configuration.TieredPricingType == tieredPricingTypes.tiered)
                {
                    if (configuration.TieredPricingFeeType == tieredPricingFeeTypes.Fixed)
                    {
                        // Calculate the Tiered Fee
                        total.TieredFee = shoppingCart.Sum(x => configuration.TieredPricingFee * x.Quantity);

                        // Add total amount of taxes to the fee
                        shoppingCart.ForEach(x =>

                            total.TieredFeeTaxes += configuration.TieredPricingFee * x.Product.TaxRate1 * x.Quantity +
                                                    configuration.TieredPricingFee * x.Product.TaxRate2 * x.Quantity +
                                                    configuration.TieredPricingFee * x.Product.TaxRate3 * x.Quantity +
                                                    configuration.TieredPricingFee * x.Product.TaxRate4 * x.Quantity
                            );

                        // Update the fee, taxes totals
                        total.TotalFees += total.TieredFee;
                        // The fee taxes are still unrounded here; rounding happens once on the
                        // combined taxes below.
                        total.TotalTaxes += total.TieredFeeTaxes;
                        total.Total += total.TieredFee;
                    }

                    // TieredPricingFee is read as a percent of the price only, excluding fee and
                    // discount. Example: price 3.99, 3 percent, quantity 2 gives 0.2394, which
                    // rounds to 0.24 per line.
                    if (configuration.TieredPricingFeeType == tieredPricingFeeTypes.percentage)
                    {
                        // Calculate the Tiered Fee
                        total.TieredFee = shoppingCart.Sum(x => Math.Round((x.Product.Price * (configuration.TieredPricingFee / 100) * x.Quantity), 2, MidpointRounding.AwayFromZero));

                        // Add total amount of taxes to the fee
                        shoppingCart.ForEach(x => 

                            total.TieredFeeTaxes += x.Product.Price * (configuration.TieredPricingFee / 100) * x.Product.TaxRate1 * x.Quantity +
                                                    x.Product.Price * (configuration.TieredPricingFee / 100) * x.Product.TaxRate2 * x.Quantity +
                                                    x.Product.Price * (configuration.TieredPricingFee / 100) * x.Product.TaxRate3 * x.Quantity +
                                                    x.Product.Price * (configuration.TieredPricingFee / 100) * x.Product.TaxRate4 * x.Quantity
                            );

                        // Update the fee, taxes totals
                        total.TotalFees += total.TieredFee;
                        // The fee taxes are computed from the unrounded percentage fee, not from
                        // the rounded TieredFee.
                        total.TotalTaxes += total.TieredFeeTaxes;
                        total.Total += total.TieredFee;
                    }
                }

                // Cash-discount mode only fills TieredDiscount; Total, TotalFees and TotalTaxes
                // stay as they are.
                if (configuration.TieredPricingFee > 0 && configuration.TieredPricingType == tieredPricingTypes.cashDiscount)
                {
                    if (configuration.TieredPricingFeeType == tieredPricingFeeTypes.Fixed)
                    {

                        total.TieredDiscount = shoppingCart.Sum(x => configuration.TieredPricingFee * x.Quantity);
                    }

                    if (configuration.TieredPricingFeeType == tieredPricingFeeTypes.percentage)
                    {
                        // This uses the same percent-of-price basis as the percentage fee, but
                        // without per-line rounding.
                        total.TieredDiscount = shoppingCart.Sum(x => x.Product.Price * (configuration.TieredPricingFee / 100) * x.Quantity);
                    }
                }

                // Calculate the taxes
                total.TotalTaxes = Math.Round(total.TotalTaxes, 2, MidpointRounding.AwayFromZero);

                // The taxes were rounded to two places just above with
                // MidpointRounding.AwayFromZero, so a sum of 0.285 becomes 0.29 before being added
                // here.
                total.Total += total.TotalTaxes;
            }

            // An empty cart returns a total with every figure at zero.
            return total;
        }
    }

}
