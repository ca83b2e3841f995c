using Kiosk.Database;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ShoppingCartService
{
    /// <summary>
    /// A kiosk shopping cart that raises events when a limit is breached and exposes the live cart.
    /// </summary>
    public interface iShoppingCartService
    {
        /// <summary>
        /// Event to fire when shopping cart is cancelled
        /// </summary>
        event EventHandler<string> ShoppingCartCancelled;

        /// <summary>
        /// Event to fire when shopping cart max amount is exceeded
        /// </summary>
        event EventHandler<string> ShoppingCartMaxAmountExceeded;

        /// <summary>
        /// Event to fire when shopping cart max quantity is exceeded
        /// </summary>
        event EventHandler<string> ShoppingCartMaxQuantityExceeded;

        /// <summary>
        /// Event to fire when removing one unit would remove the item's line, and the caller asked
        /// for a confirmation first
        /// </summary>
        event EventHandler<ShoppingCartItem> ConfirmRemoval;

        /// <summary>
        /// The current cart, holds all of our items
        /// </summary>
        ObservableCollection<ShoppingCartItem> ShoppingCart { get; set; }

        /// <summary>
        /// Stops our Shopping Cart object Class
        /// For easy implementation
        /// </summary>
        void Stop();

        /// <summary>
        /// Starts our Shopping Cart object Class
        /// For easy implementation
        /// </summary>
        void Start();

        /// <summary>
        /// Sends the entire cart to the calling class
        /// </summary>
        /// <returns></returns>
        List<ShoppingCartItem> GetShoppingCart();

        /// <summary>
        /// Returns true if the current shopping cart has items
        /// </summary>
        /// <returns></returns>
        bool CanCheckout();

        /// <summary>
        /// Adds a single item to our shopping cart
        /// </summary>
        /// <param name="product">The product to add</param>
        void AddItem(Product product, string scannedBarcode);

        /// <summary>
        /// Removes a single quantity item from our shopping cart
        /// </summary>
        /// <param name="product">The product to remove</param>
        void RemoveItem(Product product);

        /// <summary>
        /// Removes a single quantity item from our shopping cart; with confirm, the last unit is
        /// not removed but ConfirmRemoval is raised
        /// </summary>
        void RemoveItem(Product product, bool confirm);

        /// <summary>
        /// Removes all quantity of a particular item from our shopping cart
        /// </summary>
        /// <param name="product">The product to remove</param>
        void RemoveAllItem(Product product);

        /// <summary>
        /// Removes everything from our shopping cart
        /// </summary>
        void EmptyCart();
    }
}
