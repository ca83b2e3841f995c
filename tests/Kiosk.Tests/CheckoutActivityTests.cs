using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using CreditHandler;
using DeviceService.Devices;
using DPUruNet;
using Kiosk.Database;
using Kiosk.Ui.Activities;
using KioskServers;
using Newtonsoft.Json.Linq;
using ShoppingCartService;
using Xunit;

namespace Kiosk.Tests
{
    /// <summary>
    /// Checkout from the cart: card and cash with the Demo client, a timed-out card sale and stored
    /// value with the Heartland client against the Portico and TalveNo stand-ins StoredValueTest holds.
    /// </summary>
    public class CheckoutActivityTests : StoredValueTest
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so these start null and `result` starts
        /// unset in every test.
        /// </summary>
        private TransactionDto succeeded, failed;
        private readonly ManualResetEventSlim result = new ManualResetEventSlim();

        private void Shop(params string[] settings)
        {
            // Uses StoredValueTest's Start, which the Client property below expects, because only
            // the Demo client can be cast to MockCreditHandlerClient.
            Shop(Start, settings);
        }

        /// <summary>
        /// Water 2.00 and chips 1.50 scanned into the cart of a session started by start, and the
        /// processing screen that the "Checkout" activity opens listening to the checkout's result.
        /// </summary>
        private void Shop(Action<string[]> start, params string[] settings)
        {
            // The products must exist before the session starts and the barcodes are scanned.
            AddProduct("W", "Water", 2.00m, "111");
            AddProduct("C", "Chips", 1.50m, "222");
            start(settings);
            // The handler is attached before the scans. It subscribes to the checkout activity
            // only when "Checkout" is announced, which happens after a payment is started.
            Session.SessionActivityDetected += (s, message) =>
            {
                if (message == "Checkout")
                {
                    var checkout = Session.GetActivity<iCheckoutActivity>(true);
                    checkout.CheckoutSuccess += (sender, transaction) => { succeeded = transaction; result.Set(); };
                    checkout.CheckoutFailed += (sender, transaction) => { failed = transaction; result.Set(); };
                }
            };
            Scanner.OnBarcodeScanned("111");
            Scanner.OnBarcodeScanned("222");
        }

        /// <summary>
        /// The cast throws unless the session was started with the Demo client.
        /// </summary>
        private MockCreditHandlerClient Client => (MockCreditHandlerClient)CreditHandler.Client;

        /// <summary>
        /// A new context for each read, so each call fetches the row's current state instead of a
        /// tracked copy.
        /// </summary>
        private static Transaction Row(int id)
        {
            using (var db = new EfDbContext())
            {
                return db.Transactions.Single(x => x.Id == id);
            }
        }

        /// <summary>
        /// Waits for the Sale the client saves once it has set the purchase's status (after the
        /// success the screens hear).
        /// </summary>
        private static bool SaleSaved()
        {
            return WaitFor(() =>
            {
                using (var db = new EfDbContext())
                {
                    return db.Sales.Any();
                }
            });
        }

        /// <summary>
        /// The Demo client set to leave its answer out: the purchase stays PROCESSING once the
        /// client's attempt is over.
        /// </summary>
        private TransactionDto Unanswered(TransactionDto purchase)
        {
            // Waits until the one attempt is recorded, then gives the client a second to change
            // the status. If the status is still PROCESSING after that, the answer is taken as
            // left out.
            Assert.True(WaitFor(() => Row(purchase.Id).NumberOfAttempts == 1));
            Thread.Sleep(1000);
            Assert.Equal(CreditHandlerTransactionStatus.PROCESSING, purchase.Status);
            return purchase;
        }

        [DatabaseFact]
        public void ASwipeChecksOutTheCartAndSuccessSavesTheSaleAtTheTotalShownBroadcastsItAndEmptiesTheCart()
        {
            // Total traced: water 2.00 + chips 1.50 + tea 1.00 + tax 0.10 = 4.60.
            AddProduct("T", "Tea", 1.00m, "333", taxRate1: 0.0825m, taxRate2: 0.02m);
            Shop();
            Scanner.OnBarcodeScanned("333");
            // Tea's tax at both its rates: 0.1025, which becomes 0.10.
            decimal shown = Cart.GetShoppingCart().GetShoppingCartTotal((ConfigurationService.iConfigurationService)Configuration).Total;
            Assert.Equal(4.60m, shown);

            // The mock reader's magstripe event starts a card sale through the Demo client.
            Reader.OnMagstripeScanned();
            Assert.True(result.Wait(5000));
            Assert.Null(failed);
            Assert.Equal(TransactionType.AUTH_PURCHASE, succeeded.TransactionType);
            Assert.Equal(TransactionMethod.CARD, succeeded.TransactionMethod);
            Assert.True(WaitFor(() => Session.IsIdle));
            Assert.Empty(Cart.GetShoppingCart());
            using (var db = new EfDbContext())
            {
                var sale = db.Sales.Single();
                Assert.Equal(succeeded.TransactionId, sale.TransactionId);
                Assert.Equal(PaymentType.CREDIT_CARD, sale.PaymentTypeId);
                Assert.Equal(shown, sale.GrandTotal);
                // Sorted, because only which items were saved is checked, not their order.
                Assert.Equal(new[] { "C", "T", "W" }, db.SaleItems.Where(x => x.SaleId == sale.Id).Select(x => x.ProductCode).OrderBy(x => x).ToArray());
            }
            // The client saves the status right after it raises it.
            Assert.True(WaitFor(() =>
            {
                using (var db = new EfDbContext())
                {
                    return db.Transactions.Single(x => x.Id == succeeded.Id).Status == "SUCCESS";
                }
            }));

            // The receive timeout makes Receive throw after 5 seconds instead of blocking forever
            // if no sale is broadcast. The products arrive in scan order.
            Udp.MessageClient.Client.ReceiveTimeout = 5000;
            IPEndPoint from = null;
            JArray sales = JArray.Parse(Encoding.UTF8.GetString(Udp.MessageClient.Receive(ref from)));
            Assert.Equal(new[] { "Water", "Chips", "Tea" }, sales[0]["Products"].Select(x => (string)x["Name"]));
        }

        [DatabaseFact]
        public void ADeclineEndsOnTheFailureBranchBackInShoppingWithTheCart()
        {
            Shop();
            // The Demo client is set to answer FAILURE.
            Client.SetTransactionOutputStatus(CreditHandlerTransactionStatus.FAILURE);

            Reader.OnMagstripeScanned();
            Assert.True(result.Wait(5000));
            Assert.Null(succeeded);
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, failed.Status);
            Assert.True(WaitFor(() => Session.GetActivity<iShoppingActivity>(false).IsFocused));
            // Both cart lines are still there after the decline.
            Assert.Equal(2, Cart.GetShoppingCart().Count);
            using (var db = new EfDbContext())
            {
                Assert.Empty(db.Sales);
            }
        }

        /// <summary>
        /// Holds each request to the Portico stand-in till Open is set.
        /// </summary>
        private class Gate : iRequestHandler
        {
            /// <summary>
            /// Waiting tells the test that a request has arrived; Open is set by the test to let
            /// the request through.
            /// </summary>
            public readonly ManualResetEventSlim Waiting = new ManualResetEventSlim(), Open = new ManualResetEventSlim();
            public iRequestHandler Portico;

            public void Handle(Exchange exchange)
            {
                Waiting.Set();
                Open.Wait();
                Portico.Handle(exchange);
            }
        }

        [DatabaseFact]
        public void AHeartlandSaleTheScreenStopsWaitingForIsSavedTimedOutAndVoidedGivingTheMoneyBack()
        {
            var gate = new Gate { Portico = Host.Portico };
            Host.Register(PorticoApi.Prefix, gate);
            Host.Portico.Cards[CreditTrack] = 10m;
            Shop(StartHeartland);

            Swiper.Swipe(CreditTrack, CreditMasked);
            var purchase = Focused<iCheckoutActivity>().Transaction;
            Assert.True(gate.Waiting.Wait(5000));
            // As the processing screen does when its dialog times out and the card can't go offline.
            Assert.False(CreditHandler.CanRunOffline(purchase));
            // The purchase is marked TIMEDOUT before Portico answers. Opening the gate then lets
            // the sale go through, and the kiosk is expected to void it.
            Focused<iCheckoutActivity>().SetTransactionTimedOut();
            Assert.Equal("TIMEDOUT", Row(purchase.Id).Status);
            gate.Open.Set();

            Assert.True(WaitFor(() => Reversal()?.Status == "SUCCESS"));
            // The card is back at 10, so the void returned the money the sale took.
            Assert.Equal(10m, Host.Portico.Cards[CreditTrack]);
            Assert.Equal("CARD", Reversal().TransactionMethod);
            Assert.Equal(Row(purchase.Id).SaleData, Reversal().SaleData);
            Focused<iShoppingActivity>();
            // The screen heard neither success nor failure after it timed out.
            Assert.False(result.IsSet);
        }

        /// <summary>
        /// A print as the scanner gives it: the stand-in SDK's Fmd is its XML text.
        /// </summary>
        internal static FingerprintData Print(string finger)
        {
            return new FingerprintData { Fmd = Fmd.DeserializeXml($"<Fmd>{finger}</Fmd>") };
        }

        [DatabaseFact]
        public void APaymentBarcodeTheAccountCoversPaysFromItSavesTheSaleAndEmptiesTheCart()
        {
            // The account starts at 8.00 here: 8.00 − 3.50 leaves the 4.50 checked below.
            Shop(StartHeartland);

            Scanner.OnBarcodeScanned(AccountBarcode);
            Assert.True(result.Wait(5000));
            Assert.Null(failed);
            Assert.Equal(TransactionMethod.BARCODE, succeeded.TransactionMethod);
            Assert.Equal(4.50m, succeeded.StoredValueInfo.Balance);
            Assert.Equal(4.50m, Host.TalveNo.Balance(CardNumber));
            Assert.True(WaitFor(() => Session.IsIdle));
            Assert.Empty(Cart.GetShoppingCart());
            Assert.True(SaleSaved());
            using (var db = new EfDbContext())
            {
                var sale = db.Sales.Single();
                Assert.Equal(succeeded.TransactionId, sale.TransactionId);
                Assert.Equal(PaymentType.STORED_VALUE, sale.PaymentTypeId);
                // 3.50 is water 2.00 plus chips 1.50.
                Assert.Equal(3.50m, sale.GrandTotal);
            }
        }

        [DatabaseFact]
        public void AnEnrolledFingerprintPaysWithItsStoredValueToken()
        {
            Shop(StartHeartland);
            // The print is enrolled under AccountId with CardNumber as its token, which the
            // payment is expected to send.
            Fingerprints.AddAccountFingerprint(AccountId, new List<FingerprintData> { Print("thumb") }, CardNumber);

            ((MockFingerprintScanner)Devices.GetDevice<iFingerprintScanner>()).OnFingerprintScanned(Print("thumb"));
            Assert.True(result.Wait(5000));
            Assert.Equal(TransactionMethod.TOKEN, succeeded.TransactionMethod);
            Assert.Equal(CardNumber, succeeded.Token);
            Assert.Equal(4.50m, Host.TalveNo.Balance(CardNumber));
            Assert.True(SaleSaved());
            using (var db = new EfDbContext())
            {
                Assert.Equal(PaymentType.STORED_VALUE, db.Sales.Single().PaymentTypeId);
            }
        }

        [DatabaseFact]
        public void AnAccountShortOfTheTotalRefusesTheBarcodeWithInsufficientFundsBackInShoppingWithTheCart()
        {
            // With 2.00 on the account and its barcode as an alias, the 3.50 purchase is answered
            // 402 and the balance stays at 2.00.
            Host.TalveNo.SetAccount(CardNumber, 2.00m, 0, true, AccountBarcode);
            Shop(StartHeartland);

            Scanner.OnBarcodeScanned(AccountBarcode);
            Assert.True(result.Wait(5000));
            Assert.Null(succeeded);
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, failed.Status);
            Assert.True(failed.InsufficientFunds);
            // The refusal came from the server, so the purchase does not go offline.
            Assert.False(failed.Offline);
            Assert.Equal(2.00m, Host.TalveNo.Balance(CardNumber));
            Assert.True(WaitFor(() => Session.GetActivity<iShoppingActivity>(false).IsFocused));
            Assert.Equal(2, Cart.GetShoppingCart().Count);
            using (var db = new EfDbContext())
            {
                Assert.Empty(db.Sales);
            }
        }

        [DatabaseFact]
        public void AStoredValuePurchaseLeftUnansweredGoesOfflineAndIsInsufficientFundsBelowTheLocalBalance()
        {
            // Offline sales are enabled, with a default local balance of 2.00 for cards the kiosk
            // has no balance for.
            Shop("CreditHandler.OfflineSales", "True", "CreditHandler.OfflineSalesDefaultBalance", "2.00");
            Fingerprints.AddAccountFingerprint("A1", new List<FingerprintData> { Print("thumb") }, "token-1");
            // PROCESSING here makes the Demo client leave its answer out.
            Client.SetTransactionOutputStatus(CreditHandlerTransactionStatus.PROCESSING);

            ((MockFingerprintScanner)Devices.GetDevice<iFingerprintScanner>()).OnFingerprintScanned(Print("thumb"));
            var checkout = Focused<iCheckoutActivity>();
            var purchase = Unanswered(checkout.Transaction);
            // As the stored-value processing screen does when its dialog times out: a new card
            // gets the default balance of 2.00, short of the 3.50 total.
            Assert.True(CreditHandler.CanRunOffline(purchase));
            Assert.True(purchase.InsufficientFunds);
            // Going offline raises a single TransactionWentOffline alert.
            checkout.SetOffline();

            Assert.True(purchase.Offline);
            Assert.Equal("TransactionWentOffline", Alerts.Single().Subject);
        }

        /// <summary>
        /// The cash screen as CashCheckoutViewModel drives it: it takes the activity, turns the
        /// acceptor on while the credit is short of the total and off once it covers it, and pays.
        /// The main screen shows the receipt of the "CashCheckout" activity's transaction.
        /// </summary>
        private iCashCheckoutActivity CashCheckout(out TransactionDto receipt)
        {
            TransactionDto shown = null;
            // Captures the transaction at the moment "CashCheckout" is announced, as the main
            // screen would show it.
            Session.SessionActivityDetected += (s, message) =>
            {
                if (message == "CashCheckout")
                {
                    shown = Session.GetActivity<iCashCheckoutActivity>(true).Transaction;
                }
            };
            var cash = Session.GetActivity<iCashCheckoutActivity>(true);
            decimal total = Cart.GetShoppingCart().GetShoppingCartTotal((ConfigurationService.iConfigurationService)Configuration).Total;
            // Credit after each bill: 1, then 3 (short of 3.50), then 8, which covers the total
            // and turns acceptance off. The 10 is then inserted with acceptance off and is not
            // expected to count, so the credit stays at 8.
            cash.BillInserted += (s, e) =>
            {
                if (cash.GetAvailableCredit() >= total)
                {
                    cash.DisableAcceptance();
                }
            };
            cash.EnableAcceptance();
            var bills = (MockBillValidator)Devices.GetDevice<iBillValidator>();
            bills.OnBillInserted("Bill", 1);
            bills.OnBillInserted("Bill", 2);
            Assert.Equal(3m, cash.GetAvailableCredit());
            bills.OnBillInserted("Bill", 5);
            bills.OnBillInserted("Bill", 10);
            Assert.Equal(8m, cash.GetAvailableCredit());

            cash.Checkout();
            receipt = shown;
            return cash;
        }

        [DatabaseFact]
        public void InsertedBillsAddCreditTillTheTotalIsCoveredAndPayNowSavesTheCashSaleAndItsBillsWithNoChange()
        {
            Shop("CreditHandler.AllowCashCheckout", "True");

            CashCheckout(out TransactionDto receipt);
            // With zero change, the whole 8 inserted is used up, leaving no credit.
            Assert.Equal(0m, Ucb.Credit);
            Assert.True(Session.IsIdle);
            Assert.Empty(Cart.GetShoppingCart());
            using (var db = new EfDbContext())
            {
                var sale = db.Sales.Single();
                Assert.Equal(PaymentType.CASH, sale.PaymentTypeId);
                Assert.Equal(3.50m, sale.GrandTotal);
                Assert.Equal(receipt.Sale.TransactionId, sale.TransactionId);
                var transaction = db.Transactions.Single();
                Assert.Equal("SUCCESS", transaction.Status);
                Assert.Equal("CASH", transaction.TransactionMethod);
                // Only the three bills taken while acceptance was on are saved; the 10 is not.
                Assert.Equal(new[] { 1m, 2m, 5m }, db.Bills.Where(x => x.TransactionId == sale.TransactionId).Select(x => x.Denomination).OrderBy(x => x).ToArray());
            }
        }

        [DatabaseFact]
        public void WithoutTheZeroChangeSettingWhatIsOverTheTotalWithItsTieredFeeStaysAsCreditAndTheSaleRecordsThatTotal()
        {
            // A tiered fee of type Fixed at 0.10, and change kept as credit.
            Shop("CreditHandler.AllowCashCheckout", "True", "CreditHandler.CashCheckoutZeroChange", "False",
                "TieredPricing.TieredPricingType", "tiered", "TieredPricing.TieredPricingFee", "0.10", "TieredPricing.TieredPricingFeeType", "Fixed");

            CashCheckout(out _);
            // The sale records 3.70, which is 0.20 over the 3.50 of the two items, and 8.00 − 3.70
            // leaves 4.30 as credit.
            Assert.Equal(4.30m, Ucb.Credit);
            using (var db = new EfDbContext())
            {
                Assert.Equal(3.70m, db.Sales.Single().GrandTotal);
            }
        }
    }
}
