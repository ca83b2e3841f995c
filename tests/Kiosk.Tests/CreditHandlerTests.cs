/*
 * Drives the credit handler end to end against the test database. Each test starts it through
 * CreditHandlerTest with its own settings, hands it TransactionDto objects, then waits on the rows
 * the worker saves or on the events it raises. The mock client answers unless a setting picks
 * another client, so outcomes come from settings and from the status the mock is told to return.
 * Timing checks rely on listeners attached to a transaction's PropertyChanged before it is
 * submitted, where each PROCESSING notification counts as one attempt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CreditHandler;
using DeviceService.Devices;
using Kiosk.Database;
using Xunit;

namespace Kiosk.Tests
{
    public class CreditHandlerTests : CreditHandlerTest
    {
        /// <summary>
        /// Fourteen digits, which IsBarcodePayment accepts as a stored-value barcode; a three-digit
        /// code is refused below.
        /// </summary>
        private const string Barcode = "12345678901234";

        /// <summary>
        /// Start times of the client's attempts, as the UI sees them through PropertyChanged.
        /// </summary>
        private static List<DateTime> Attempts(TransactionDto transaction)
        {
            // Each entry is the time of one notification seen while the status is PROCESSING. The
            // handler must be attached before SubmitTransaction, or the first attempt is missed
            // and the gap checks shift by one.
            var attempts = new List<DateTime>();
            transaction.PropertyChanged += (s, e) =>
            {
                if (transaction.Status == CreditHandlerTransactionStatus.PROCESSING)
                {
                    attempts.Add(DateTime.Now);
                }
            };
            return attempts;
        }

        [DatabaseFact]
        public void ADemoPurchaseIsSavedSubmittedThenSucceedsWithItsPricedSaleInTheDatabase()
        {
            // Settings come as name/value pairs saved to the database before the service is built.
            // A fixed tiered-pricing fee of 0.10 is added so the saved sale carries a fee.
            Start("TieredPricing.TieredPricingType", "tiered", "TieredPricing.TieredPricingFee", "0.10", "TieredPricing.TieredPricingFeeType", "Fixed");
            Assert.IsType<MockCreditHandlerClient>(service.Client);

            var transaction = new TransactionDto { TransactionType = TransactionType.AUTH_PURCHASE, TransactionMethod = TransactionMethod.CARD, Sale = NewSale() };
            // The mock reader's scan event is raised inside OnMagstripeScanned, so the handler
            // below has added the swipe before the next assert runs.
            var reader = (MockMagneticStripeReader)deviceService.GetDevice<iCardReader>();
            reader.MagstripeScanned += (s, card) =>
            {
                // GetCardDataType sets CardType on the swipe and returns true once it has
                // classified it.
                Assert.True(service.GetCardDataType(card));
                transaction.CardSwipes.Add(card);
            };
            reader.OnMagstripeScanned();
            // The Demo client calls every swipe CASH, which the tiered pricing charges its fee.
            Assert.Equal(CardType.CASH, transaction.CardSwipes.Single().CardType);
            // The asserted totals match 0.10 added to each of the three units: 2 x 2.10 + 1 x 1.60
            // = 5.80, tax 10% of 4.20 = 0.42, grand total 6.22, fees 0.30.
            transaction.ApplyTieredPricing((ConfigurationService.iConfigurationService)configuration);

            string savedBeforeProcessing = null;
            // Reads the saved row at the first PROCESSING notification only. Seeing SUBMITTED
            // there shows the row is written before processing starts and is not yet updated to
            // PROCESSING.
            transaction.PropertyChanged += (s, e) =>
            {
                if (transaction.Status == CreditHandlerTransactionStatus.PROCESSING && savedBeforeProcessing == null)
                {
                    savedBeforeProcessing = Row(transaction.Id).Status;
                }
            };
            service.SubmitTransaction(transaction);

            Assert.True(WaitFor(() => Row(transaction.Id).Status == "SUCCESS"));
            Assert.Equal("SUBMITTED", savedBeforeProcessing);
            using (var db = new EfDbContext())
            {
                var sale = db.Sales.Single();
                Assert.Equal(transaction.TransactionId, sale.TransactionId);
                // A demo purchase that succeeded still has no processed date on its sale.
                Assert.Null(sale.ProcessedDate);
                Assert.Equal(0.30m, sale.FeeTotal);
                Assert.Equal(5.80m, sale.ProductTotal);
                Assert.Equal(0.42m, sale.TaxTotal);
                Assert.Equal(6.22m, sale.GrandTotal);
                // Ordered before comparing, so the check does not depend on the order the items
                // were saved in.
                Assert.Equal(new[] { "C", "W" }, db.SaleItems.Where(x => x.SaleId == sale.Id).Select(x => x.ProductCode).OrderBy(x => x).ToArray());
            }
        }

        [DatabaseFact]
        public void AtStartUnfinishedRowsPastTheirLifetimeFailAndReloadsAndVoidsAreResubmittedOffline()
        {
            // Saves a row with the given status as if an earlier run had left it unfinished. Each
            // row gets a Sale, an empty one when none is given.
            TransactionDto Seed(TransactionDto transaction, CreditHandlerTransactionStatus status)
            {
                transaction.Sale = transaction.Sale ?? new Sale();
                transaction.Status = status;
                transaction.SaveToDb();
                return transaction;
            }

            // Eight days old against a MaxLifetime of 7, so it should fail at start rather than be
            // resubmitted. The reload below is one day old and stays within the limit.
            var stale = Seed(new TransactionDto { TransactionType = TransactionType.RELOAD, TransactionMethod = TransactionMethod.CASH, ReloadAmount = 5m, Barcode = Barcode, TransactionDate = DateTime.Now.AddDays(-8) }, CreditHandlerTransactionStatus.SUBMITTED);
            var reload = Seed(new TransactionDto { TransactionType = TransactionType.RELOAD, TransactionMethod = TransactionMethod.CASH, ReloadAmount = 10m, Barcode = Barcode, TransactionDate = DateTime.Now.AddDays(-1) }, CreditHandlerTransactionStatus.PROCESSING);
            var reversal = Seed(new TransactionDto { TransactionType = TransactionType.REVERSAL, TransactionMethod = TransactionMethod.CARD, TransactionId = "1700000000", Sale = NewSale() }, CreditHandlerTransactionStatus.SUBMITTED);
            var purchase = Seed(new TransactionDto { TransactionType = TransactionType.AUTH_PURCHASE, Sale = NewSale() }, CreditHandlerTransactionStatus.PROCESSING);

            Start("CreditHandler.MaxLifetime", "7");

            // Checked without waiting, so the expiry is expected to be done by the time Start
            // returns. The recovered rows are worked on in the background.
            Assert.Equal("FAILURE", Row(stale.Id).Status);
            Assert.True(WaitFor(() => Row(reload.Id).Status == "SUCCESS" && Row(reversal.Id).Status == "SUCCESS"));
            Assert.True(Row(reload.Id).Offline);
            // A recovered row keeps its own date when it is saved again.
            Assert.True(Row(reload.Id).TransactionDate < DateTime.Now.AddHours(-1));
            // Purchases are recovered only with OfflineSales on.
            Assert.Equal("PROCESSING", Row(purchase.Id).Status);
            using (var db = new EfDbContext())
            {
                // Only the recovered reload reaches the Reloads table; the expired one does not,
                // and the amount 10 shows which one did.
                var saved = db.Reloads.Single();
                Assert.Equal(10m, saved.ReloadAmount);
                Assert.Equal(PaymentType.CASH, saved.PaymentTypeId);
            }
        }

        [DatabaseFact]
        public void AFailedOnlineAttemptIsRetriedWithGrowingBackOffUpToTheMaximumWhileOfflineOnesWaitTheRetryInterval()
        {
            // Two retries one second apart at the base. The assertions below expect three attempts
            // in all, with the second gap at least double the first.
            Start("CreditHandler.MaxNumberOfAttempts", "2", "CreditHandler.RetryIntervalSeconds", "1");
            // The client answers nothing final, as a provider that could not be reached.
            ((MockCreditHandlerClient)service.Client).SetTransactionOutputStatus(CreditHandlerTransactionStatus.SUBMITTED);
            // Filled from the worker's thread and read by the waiting test.
            var failures = new List<string>();
            service.TransactionFailure += (s, e) => failures.Add(e);

            var online = new TransactionDto { TransactionType = TransactionType.AUTH_PURCHASE, Sale = NewSale() };
            var onlineAttempts = Attempts(online);
            // LastAttempt is set to now, so the first attempt has to wait a full retry interval
            // from submission, as checked against the submitted time below.
            var offline = new TransactionDto { TransactionType = TransactionType.RELOAD, TransactionMethod = TransactionMethod.CASH, ReloadAmount = 5m, Barcode = Barcode, Offline = true, LastAttempt = DateTime.Now, Sale = new Sale() };
            var offlineAttempts = Attempts(offline);
            var submitted = DateTime.Now;
            service.SubmitTransaction(online);
            service.SubmitTransaction(offline);

            // Failures are raised as the worker drops them, after they are saved.
            Assert.True(WaitFor(() => failures.Count == 2, 10000));
            Assert.Equal(3, onlineAttempts.Count);
            Assert.True(onlineAttempts[1] - onlineAttempts[0] >= TimeSpan.FromSeconds(1));
            Assert.True(onlineAttempts[2] - onlineAttempts[1] >= TimeSpan.FromSeconds(2));
            Assert.Equal(3, offlineAttempts.Count);
            Assert.True(offlineAttempts[0] - submitted >= TimeSpan.FromSeconds(1));
            Assert.True(offlineAttempts[1] - offlineAttempts[0] >= TimeSpan.FromSeconds(1));
            // The online row records all three attempts before it is saved as FAILURE.
            Assert.Equal(3, Row(online.Id).NumberOfAttempts);
            Assert.Equal("FAILURE", Row(online.Id).Status);
            // Checked on the object, not the row: the offline transaction's final status is read
            // in memory.
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, offline.Status);
        }

        [DatabaseFact]
        public void SubmittedTransactionsAreWorkedLastInFirstOut()
        {
            // Built but not started, so both transactions are queued before the worker takes any.
            Build();
            var order = new List<string>();
            var transactions = new[] { "A", "B" }.Select(name =>
            {
                var transaction = new TransactionDto { TransactionType = TransactionType.AUTH_PURCHASE, Sale = NewSale() };
                transaction.PropertyChanged += (s, e) =>
                {
                    if (transaction.Status == CreditHandlerTransactionStatus.PROCESSING)
                    {
                        // Locked because the notifications come from the worker thread while the
                        // test reads the list.
                        lock (order)
                        {
                            order.Add(name);
                        }
                    }
                };
                return transaction;
            }).ToList();

            transactions.ForEach(x => service.SubmitTransaction(x));
            service.Start();

            Assert.True(WaitFor(() => transactions.All(x => Row(x.Id).Status == "SUCCESS")));
            // B, submitted last, is processed first.
            Assert.Equal(new[] { "B", "A" }, order);
        }

        [DatabaseFact]
        public void OfflineBalancesAreKeptPerCredentialDeductedByPurchasesAndRaisedByReloads()
        {
            // Offline sales on, with a balance of 5 given to any credential that has no saved
            // balance yet.
            Start("CreditHandler.OfflineSales", "True", "CreditHandler.OfflineSalesDefaultBalance", "5");

            // No credential, no balance (and no row for the empty one).
            Assert.Null(service.GetOfflineBalance(string.Empty));

            var purchase = new TransactionDto { TransactionType = TransactionType.AUTH_PURCHASE, TransactionMethod = TransactionMethod.BARCODE, Barcode = Barcode, Sale = NewSale() };
            // The barcode purchase of 5.90 is allowed offline against the default 5, and
            // CanRunOffline marks it short of funds. PurchaseOffline still takes it: 5 - 5.90 =
            // -0.90.
            Assert.True(service.CanRunOffline(purchase));
            Assert.True(purchase.InsufficientFunds);
            Assert.True(service.PurchaseOffline(purchase));
            Assert.Equal(-0.90m, purchase.StoredValueInfo.Balance);

            // Shares the purchase's StoredValueInfo, so the reload starts from -0.90: -0.90 + 10 =
            // 9.10.
            var reload = new TransactionDto { TransactionType = TransactionType.RELOAD, TransactionMethod = TransactionMethod.CASH, Barcode = Barcode, ReloadAmount = 10m, StoredValueInfo = purchase.StoredValueInfo };
            Assert.True(service.CanRunOffline(reload));
            Assert.True(service.ReloadOffline(reload));
            Assert.Equal(9.10m, reload.StoredValueInfo.Balance);
            Assert.Equal(9.10m, service.GetOfflineBalance(Barcode).Amount);
            using (var db = new EfDbContext())
            {
                // The purchase and the reload on the same barcode keep one balance row.
                Assert.Single(db.Balances);
            }

            // Card payments run offline only where the client and OfflineCreditCardSales allow it.
            var card = new TransactionDto { TransactionType = TransactionType.AUTH_PURCHASE, TransactionMethod = TransactionMethod.CARD, Sale = NewSale() };
            card.CardSwipes.Add(new CardData { CardType = CardType.Credit });
            Assert.False(service.CanRunOffline(card));
        }

        [DatabaseFact]
        public void CardsAreClassifiedByTheClientAndTheStoredValueCredentialIsFoundOnBarcodeSwipeOrToken()
        {
            // The Heartland client does the classifying here, in place of the mock.
            Start("CreditHandler.Client", "Heartland");
            Assert.IsType<Heartland>(service.Client);

            var storedValue = new CardData { Track2Masked = ";6277220000000001=4912?" };
            Assert.True(service.GetCardDataType(storedValue));
            Assert.Equal(CardType.StoredValue, storedValue.CardType);
            var credit = new CardData { Track2Masked = ";405501******1111=1812?" };
            Assert.True(service.GetCardDataType(credit));
            Assert.Equal(CardType.Credit, credit.CardType);
            var unread = new CardData();
            // A swipe with no track data is not classified: false, and its type stays Unknown.
            Assert.False(service.GetCardDataType(unread));
            Assert.Equal(CardType.Unknown, unread.CardType);

            Assert.True(service.IsBarcodePayment(Barcode));
            Assert.False(service.IsBarcodePayment("123"));

            var swiped = new TransactionDto { TransactionMethod = TransactionMethod.CARD, CardSwipes = new List<CardData> { credit, storedValue } };
            // From two swipes, the stored-value one supplies the number, read from the track
            // between ';' and '='.
            Assert.Equal("6277220000000001", swiped.GetStoredValueCardNumber());
            swiped.Barcode = Barcode;
            // Once a barcode is set, it wins over the swiped card.
            Assert.Equal(Barcode, swiped.GetStoredValueCardNumber());
            Assert.Equal("TOKEN", new TransactionDto { Token = "TOKEN" }.GetStoredValueCardNumber());
            // With no '=' in the track, the digits after ';' are the number.
            Assert.Equal("123456", new TransactionDto { CardSwipes = new List<CardData> { new CardData { CardType = CardType.StoredValue, Track2Masked = ";123456" } } }.GetStoredValueCardNumber());
            Assert.False(new TransactionDto().IsStoredValue());

            var copy = new TransactionDto();
            copy.CopyStoredValue(new TransactionDto { TransactionMethod = TransactionMethod.CARD, CardSwipes = new List<CardData> { credit, storedValue } });
            // The stored-value swipe itself is kept, not a copy, and the credit swipe is dropped.
            Assert.Same(storedValue, copy.CardSwipes.Single());
            // A card transaction without a stored-value swipe copies no swipe at all.
            copy.CopyStoredValue(new TransactionDto { TransactionMethod = TransactionMethod.CARD, CardSwipes = new List<CardData> { credit } });
            Assert.Empty(copy.CardSwipes);
        }

        [DatabaseFact]
        public void FailuresReversalsAndPendingOfflineTransactionsRaiseTheAlertsTheAlertServiceHears()
        {
            Start();
            ((MockCreditHandlerClient)service.Client).SetTransactionOutputStatus(CreditHandlerTransactionStatus.FAILURE);
            string failure = null, reversed = null, pending = null;
            service.TransactionFailure += (s, e) => failure = e;
            service.TransactionReversed += (s, e) => reversed = e;
            service.PendingOfflineTransactions += (s, e) => pending = e;

            var declined = new TransactionDto { TransactionType = TransactionType.AUTH_PURCHASE, Sale = NewSale() };
            service.SubmitTransaction(declined);

            Assert.True(WaitFor(() => failure != null));
            // The failure message gives the row id, the transaction type and the attempt count.
            Assert.StartsWith($"Transaction ID: {declined.Id} AUTH_PURCHASE Failed, Attempts: 1", failure);
            Assert.Equal("FAILURE", Row(declined.Id).Status);

            // What the clients call when a void went through and when their terminal holds offline sales.
            service.ReverseTransaction("Heartland CreditReversal: Transaction - Success: 42");
            Assert.Equal("Heartland CreditReversal: Transaction - Success: 42", reversed);
            // The count is placed in the alert text as given.
            service.OnPendingOfflineTransactions(3);
            Assert.Equal("There are 3 offline transactions pending", pending);
        }
    }
}
