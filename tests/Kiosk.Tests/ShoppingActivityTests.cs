/*
 * Drives a kiosk session through its barcode scanner, card reader and payment terminal. Each test
 * checks which activity takes focus, what the cart holds, which alerts and detected-activity
 * messages are raised and which transactions reach the database. Between cases within a test,
 * Session.ResetActivities puts the session back to idle, so each scan or swipe starts from the
 * idle state.
 */
using System.Linq;
using CreditHandler;
using CreditHandler.Commands.GlobalConnectCastles;
using DeviceService.Devices;
using Kiosk.Database;
using Kiosk.Ui.Activities;
using Xunit;

namespace Kiosk.Tests
{
    public class ShoppingActivityTests : SessionTest
    {
        /// <summary>
        /// Fourteen digits, handled as a payment barcode. While idle it starts a stored-value
        /// account lookup, and with items in the cart it starts checkout.
        /// </summary>
        private const string PaymentBarcode = "12345678901234";
        // The stored-value gateway is out of reach: its requests fail at once and leave no answer.
        private const string NoGateway = "http://127.0.0.1:1/";

        [DatabaseFact]
        public void WhileIdleAProductScanStartsShoppingAndACardWithoutAnAccountLeavesItIdle()
        {
            // One product can list several barcodes, comma separated. A scan of either 111 or 112
            // finds Water.
            AddProduct("W", "Water", 2.00m, "111, 112");
            Start();

            // The Demo client calls every card CASH, which has no account to look up.
            Reader.OnMagstripeScanned();
            // A swipe with no account to look up changes nothing, so the session is still idle.
            Assert.True(Session.IsIdle);

            // The first product scan leaves idle. The cart line records which of Water's barcodes
            // was scanned, and the session countdown starts at the configured timeout.
            Scanner.OnBarcodeScanned("112");
            Focused<iShoppingActivity>();
            var line = Cart.GetShoppingCart().Single();
            Assert.Equal("W", line.Product.Code);
            Assert.Equal("112", line.ScannedBarcode);
            Assert.Equal(Configuration.SessionTimeout, Session.CurrentSessionCounter);
        }

        [DatabaseFact]
        public void WhileIdleAStoredValueSwipeOrPaymentBarcodeStartsTheAccountLookupAndACreditSwipeIsCleared()
        {
            // The arguments pair each setting name with its value: a mock Castles terminal, the
            // Lynk client and the unreachable gateway.
            Start("Devices.CastlesTerminal", "mock", "CreditHandler.Client", "Lynk", "CreditHandler.Heartland.TalveNoUri", NoGateway);
            var terminal = (MockCastlesTerminal)Devices.GetDevice<iCastlesTerminal>();

            // A stored-value card number swiped at the terminal opens the stored-value activity
            // with a balance inquiry by card. The transaction is saved before the gateway answers,
            // and its type is stored as text.
            PaymentClientTests.Swipe(terminal, "6277220000001234");
            var lookup = Focused<iStoredValueActivity>().Transaction;
            Assert.Equal(TransactionType.BALANCE_INQUIRY, lookup.TransactionType);
            Assert.Equal(TransactionMethod.CARD, lookup.TransactionMethod);
            Assert.Equal("6277220000001234", lookup.GetStoredValueCardNumber());
            Assert.Contains("StoredValueActivity - GetInfo", Detected);
            using (var db = new EfDbContext())
            {
                Assert.Equal("BALANCE_INQUIRY", db.Transactions.Single(x => x.Id == lookup.Id).TransactionType);
            }

            Session.ResetActivities();
            // The same lookup starts from the payment barcode, this time with the barcode method
            // and the barcode kept on the transaction.
            Scanner.OnBarcodeScanned(PaymentBarcode);
            lookup = Focused<iStoredValueActivity>().Transaction;
            Assert.Equal(TransactionMethod.BARCODE, lookup.TransactionMethod);
            Assert.Equal(PaymentBarcode, lookup.Barcode);

            Session.ResetActivities();
            // A swipe with no card number is the credit case. The terminal gets a sale command for
            // 0, and the session stays idle instead of opening an activity.
            PaymentClientTests.Swipe(terminal, null);
            Assert.Equal(0m, terminal.Commands.OfType<SaleTransactionCommand>().Single().Amount);
            Assert.True(Session.IsIdle);
        }

        [DatabaseFact]
        public void AScanAddsItsProductAnUnknownOneRaisesTheInvalidBarcodeNoticeAndATemperatureLockedOneIsRefused()
        {
            AddProduct("W", "Water", 2.00m, "111");
            var milk = AddProduct("M", "Milk", 1.50m, "222", tempLock: true);
            var chips = AddProduct("C", "Chips", 1.00m, "333");
            Start();

            // Two scans of 111 merge into one line with quantity 2 rather than two lines.
            Scanner.OnBarcodeScanned("111");
            Scanner.OnBarcodeScanned("111");
            Scanner.OnBarcodeScanned("333");
            Assert.Equal(2, Cart.GetShoppingCart().Single(x => x.Product.Code == "W").Quantity);

            Scanner.OnBarcodeScanned("999");
            // Single also shows that none of the earlier valid scans raised an alert.
            Assert.Equal("InvalidBarcode", Alerts.Single().Subject);
            Assert.Contains(Detected, x => x.Contains("Invalid Barcode Scanned 999"));

            // A temperature-locked product is refused with an alert that names it, and no cart
            // line is made.
            Scanner.OnBarcodeScanned("222");
            Assert.Contains(Alerts, x => x.Subject == "ProductTempLocked" && x.Body.Contains("Milk"));
            Assert.DoesNotContain(Cart.GetShoppingCart(), x => x.Product.Code == "M");

            // A product locked once in the cart is taken out at its next scan.
            using (var db = new EfDbContext())
            {
                // Chips is already in the cart when its lock is set in the database. Its next scan
                // then removes the Chips line instead of adding to it, and Water stays.
                db.Products.Single(x => x.Id == chips.Id).TempLock = true;
                db.SaveChanges();
            }
            Scanner.OnBarcodeScanned("333");
            Assert.Equal(new[] { "W" }, Cart.GetShoppingCart().Select(x => x.Product.Code));
            Focused<iShoppingActivity>();
        }

        [DatabaseFact]
        public void WithItemsInTheCartAPaymentBarcodeMovesToCheckoutAndSubmitsAStoredValuePurchase()
        {
            AddProduct("W", "Water", 2.00m, "111");
            Start("CreditHandler.Client", "Heartland", "CreditHandler.Heartland.TalveNoUri", NoGateway);
            Session.SessionActivityDetected += (s, message) =>
            {
                if (message == "Checkout")
                {
                    // The processing screen listens for the result.
                    Session.GetActivity<iCheckoutActivity>(true).CheckoutSuccess += (sender, transaction) => { };
                }
            };

            Scanner.OnBarcodeScanned("111");
            // With Water in the cart, the payment barcode leads to checkout, where a stored-value
            // purchase is authorized by barcode. The sale lists the cart's items, and the
            // transaction is saved even though the gateway cannot be reached.
            Scanner.OnBarcodeScanned(PaymentBarcode);

            var purchase = Focused<iCheckoutActivity>().Transaction;
            Assert.Equal(TransactionType.AUTH_PURCHASE, purchase.TransactionType);
            Assert.Equal(TransactionMethod.BARCODE, purchase.TransactionMethod);
            Assert.Equal(PaymentBarcode, purchase.Barcode);
            Assert.Equal(PaymentType.STORED_VALUE, purchase.Sale.PaymentTypeId);
            Assert.Equal("Water", purchase.Sale.SaleItems.Single().ProductName);
            using (var db = new EfDbContext())
            {
                Assert.Equal("BARCODE", db.Transactions.Single(x => x.Id == purchase.Id).TransactionMethod);
            }
        }
    }
}
