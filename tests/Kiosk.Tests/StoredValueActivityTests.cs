/*
 * Runs the stored-value screens of a kiosk session against local Portico and TalveNo servers.
 * StoredValueTest starts a fresh server host for each test with one account, builds the session
 * with the Heartland client aimed at it, and gives helpers that look the account up and wait for
 * its answer or its local balance. The tests drive lookups, cash and card reloads and promotion
 * codes as the view models would. They then check both the server's balances and what the kiosk
 * saved, and they stop the host to make the server unreachable and reach the offline paths.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CreditHandler;
using CreditHandler.Commands.GlobalConnectCastles;
using DeviceService.Devices;
using Kiosk.Database;
using Kiosk.Ui.Activities;
using KioskServers;
using Xunit;

namespace Kiosk.Tests
{
    /// <summary>
    /// The session as App builds it with the Heartland client pointed at the Portico and TalveNo
    /// stand-ins, which hold a stored-value account of 8.00 (its card and its payment barcode),
    /// and a card reader that swipes the card it is given.
    /// </summary>
    public abstract class StoredValueTest : SessionTest
    {
        protected const string CardNumber = "6277220000000001";
        protected const string CardTrack = ";6277220000000001=4912?";
        protected const string AccountBarcode = "12345678901234";
        /// <summary>
        /// The account id the fingerprint is enrolled under, built from the card number.
        /// </summary>
        protected const string AccountId = "A" + CardNumber;
        protected const string CreditTrack = "E3-CREDIT-0001";
        protected const string CreditMasked = ";405501******1111=1812?";

        /// <summary>
        /// A free port per test, so hosts from different tests do not share a port.
        /// </summary>
        protected readonly ServerHost Host = new ServerHost(ServerHost.GetFreePort());
        protected readonly SwipeReader Swiper = new SwipeReader();

        /// <summary>
        /// The reader the activities hear (iCardReader.CardRead), swiping the tracks it is given.
        /// </summary>
        protected class SwipeReader : MockCardReader, iCardReader
        {
            /// <summary>
            /// Hides the base class's event. Because the class names iCardReader again, the
            /// interface's CardRead maps to this event, and the activities subscribed through the
            /// interface hear Swipe.
            /// </summary>
            public new event EventHandler<CardData> CardRead;

            public void Swipe(string track2, string track2Masked = null)
            {
                // Without a masked track, the clear track is used for both.
                CardRead?.Invoke(this, new CardData { Track2 = track2, Track2Masked = track2Masked ?? track2, KeySerialNumber = "FFFF9876543210E00001" });
            }
        }

        protected StoredValueTest()
        {
            // A token of this test's own: a request a finished test's client still sends to a
            // reused port is refused.
            Host.TalveNo.Token = Guid.NewGuid().ToString("N");
            // Balance 8.00 and 40 points; the points come back under the "Points_Balance"
            // attribute.
            Host.TalveNo.SetAccount(CardNumber, 8m, 40, true, AccountBarcode);
            Host.Start();
        }

        public override void Dispose()
        {
            // The session is disposed first, while the host is still running.
            base.Dispose();
            Host.Stop();
        }

        protected void StartHeartland(params string[] settings)
        {
            // The Heartland settings aimed at this host, with the test's own settings added.
            Start(Swiper, PaymentClientTests.HeartlandSettings(Host, "Heartland", settings));
        }

        /// <summary>
        /// The account looked up as the idle screen starts it (read: a swipe, scan or print), and
        /// its answer once the lookup is over.
        /// </summary>
        protected TransactionDto LookUp(Action read)
        {
            read();
            // Read right after the swipe or scan, so the read must have already moved the focus to
            // the stored-value activity.
            var lookup = Focused<iStoredValueActivity>().Transaction;
            Assert.True(WaitFor(() => lookup.Status == CreditHandlerTransactionStatus.SUCCESS || lookup.Status == CreditHandlerTransactionStatus.FAILURE));
            return lookup;
        }

        protected TransactionDto LookUp()
        {
            return LookUp(() => Scanner.OnBarcodeScanned(AccountBarcode));
        }

        /// <summary>
        /// The void the kiosk saved, or null while there is none.
        /// </summary>
        protected static Transaction Reversal()
        {
            using (var db = new EfDbContext())
            {
                // SingleOrDefault: more than one saved void throws rather than picking one.
                return db.Transactions.SingleOrDefault(x => x.TransactionType == "REVERSAL");
            }
        }

        /// <summary>
        /// Waits for the local (offline) balance of the card number, which the credit handler
        /// keeps from each answered lookup.
        /// </summary>
        protected bool WaitForLocalBalance(decimal amount)
        {
            // A missing balance gives null, which never matches, so the wait goes on until the
            // balance appears or time runs out.
            return WaitFor(() => CreditHandler.GetOfflineBalance(CardNumber)?.Amount == amount);
        }
    }

    public class StoredValueActivityTests : StoredValueTest
    {
        [DatabaseFact]
        public void ASwipeABarcodeOrAPrintsTokenLooksTheAccountUpAndOfflineItsLastKnownBalanceIsShown()
        {
            StartHeartland("CreditHandler.OfflineSales", "True");
            // Enrols the "thumb" print for this account so a scan of it looks the account up by
            // token.
            Fingerprints.AddAccountFingerprint(AccountId, new List<FingerprintData> { CheckoutActivityTests.Print("thumb") }, CardNumber);
            var found = new ConcurrentQueue<TransactionDto>();
            Session.GetActivity<iStoredValueActivity>(false).GetInfoSuccess += (s, info) => found.Enqueue(info);

            LookUp(() => Swiper.Swipe(CardTrack));
            // Returns to the idle screen so the next read starts a new lookup.
            Session.ResetActivities();
            LookUp();
            Session.ResetActivities();
            LookUp(() => ((MockFingerprintScanner)Devices.GetDevice<iFingerprintScanner>()).OnFingerprintScanned(CheckoutActivityTests.Print("thumb")));
            // GetInfoSuccess fired once for each way of reading, in the order used.
            Assert.Equal(new[] { TransactionMethod.CARD, TransactionMethod.BARCODE, TransactionMethod.TOKEN }, found.Select(x => x.TransactionMethod).ToArray());
            Assert.All(found, x => Assert.Equal(8m, x.StoredValueInfo.Balance));
            Assert.All(found, x => Assert.Equal("40", x.StoredValueInfo.Attributes["Points_Balance"]));
            Assert.True(WaitForLocalBalance(8m));

            // The server out of reach: the lookup stays unanswered till the screen gives up on it.
            Host.Stop();
            Session.ResetActivities();
            Swiper.Swipe(CardTrack);
            var lookup = Focused<iStoredValueActivity>();
            // Waits until an attempt has been made and the lookup is still unanswered, the state
            // the screen times out from.
            Assert.True(WaitFor(() => lookup.Transaction.NumberOfAttempts > 0 && lookup.Transaction.Status == CreditHandlerTransactionStatus.SUBMITTED));
            lookup.SetOffline();
            Assert.True(lookup.Transaction.Offline);
            // Offline, the balance comes from the local balance kept from the earlier answered
            // lookups.
            Assert.Equal(8m, lookup.Transaction.StoredValueInfo.Balance);
            Assert.Equal("TransactionWentOffline", Alerts.Single().Subject);
            // The offline result did not raise GetInfoSuccess again.
            Assert.Equal(3, found.Count);
        }

        [DatabaseFact]
        public void ASessionTimeoutCompletesTheLookupSoTheNextCustomerDoesNotGetTheAccount()
        {
            StartHeartland();
            var account = Session.GetActivity<iStoredValueActivity>(false);
            LookUp();
            Assert.False(account.IsCompleted);

            Session.ResetActivities();
            // Ending the session clears the looked-up account, so the idle screen holds no
            // customer's data.
            Assert.Null(account.Transaction);
            Assert.True(Session.IsIdle);

            // A lookup still unanswered when the session ends: its late answer is let go.
            Host.Stop();
            Scanner.OnBarcodeScanned(AccountBarcode);
            var late = Focused<iStoredValueActivity>().Transaction;
            Session.ResetActivities();
            // A late answer arriving after the reset must not bring the account back.
            late.Status = CreditHandlerTransactionStatus.SUCCESS;
            Assert.Null(account.Transaction);
        }

        /// <summary>
        /// The cash screen as StoredValueAddCashViewModel drives it: Reload on the account looked
        /// up, bills, then Done.
        /// </summary>
        private iStoredValueCashReloadActivity ReloadCash(TransactionDto info, ConcurrentQueue<TransactionDto> succeeded, params int[] denominations)
        {
            var reload = Session.GetActivity<iStoredValueCashReloadActivity>(true);
            reload.CashReloadSuccess += (s, transaction) => succeeded.Enqueue(transaction);
            reload.SetInfoTransaction(info);
            reload.Reload();
            foreach (var denomination in denominations)
            {
                ((MockBillValidator)Devices.GetDevice<iBillValidator>()).OnBillInserted("Bill", denomination);
            }
            // The bills are added up as they are inserted, for example 5 + 10 = 15.
            Assert.Equal(denominations.Sum(), reload.GetTotalReloadAmount());
            reload.EndReload();
            return reload;
        }

        private static decimal[] Bills(string transactionId)
        {
            using (var db = new EfDbContext())
            {
                // Sorted so the check does not depend on the order the bills were saved in.
                return db.Bills.Where(x => x.TransactionId == transactionId).Select(x => x.Denomination).OrderBy(x => x).ToArray();
            }
        }

        [DatabaseFact]
        public void InsertedBillsReloadTheAccountAndAreSavedUnderTheReloadAndTheAccountScreenReturns()
        {
            StartHeartland();
            var succeeded = new ConcurrentQueue<TransactionDto>();

            ReloadCash(LookUp(), succeeded, 5, 10);
            Assert.True(WaitFor(() => succeeded.Count == 1));
            // 8 + 5 + 10 = 23 on the server.
            Assert.Equal(23m, Host.TalveNo.Balance(CardNumber));
            Assert.True(WaitFor(() => Session.GetActivity<iStoredValueActivity>(false).IsFocused));
            // The bills are saved under the transaction id of the successful reload.
            Assert.Equal(new[] { 5m, 10m }, Bills(succeeded.Single().TransactionId));
        }

        [DatabaseFact]
        public void AReloadTheServerCannotBeReachedForIsKeptOfflineOnTheLocalBalanceWithItsBills()
        {
            StartHeartland("CreditHandler.OfflineSales", "True");
            // An answered lookup first, so a local balance of 8 exists before the server is
            // stopped.
            var info = LookUp(() => Swiper.Swipe(CardTrack));
            Assert.True(WaitForLocalBalance(8m));
            Host.Stop();

            // As AddCashProcessingViewModel does when its wait for the answer runs out.
            var reload = ReloadCash(info, new ConcurrentQueue<TransactionDto>(), 5, 10);
            reload.SetOffline();
            // The offline reload raises the local balance: 8 + 15 = 23.
            Assert.Equal(23m, CreditHandler.GetOfflineBalance(CardNumber).Amount);
            Assert.True(WaitFor(() => Session.GetActivity<iStoredValueActivity>(false).IsFocused));
            using (var db = new EfDbContext())
            {
                // Kept for the server, which it goes on trying.
                var transaction = db.Transactions.Single(x => x.TransactionType == "RELOAD");
                Assert.DoesNotContain(transaction.Status, new[] { "SUCCESS", "FAILURE" });
                // With no answer, the bills are found under the row's own Id.
                Assert.Equal(new[] { 5m, 10m }, Bills(transaction.Id.ToString()));
            }
        }

        [DatabaseFact]
        public void ACashReloadLeftBeforeAnyReloadRanIsCompletedWithTheSession()
        {
            Start();
            // Opening the cash screen without calling Reload.
            Session.GetActivity<iStoredValueCashReloadActivity>(true);

            Session.ResetActivities();
            Assert.True(Session.IsIdle);
            Assert.True(Session.GetActivity<iStoredValueCashReloadActivity>(false).IsCompleted);
        }

        /// <summary>
        /// A reload of 20.00 from a card holding 50.00, through the card screens as
        /// AddCreditSwipeCardViewModel and AddCreditProcessingViewModel drive them: the amount, a
        /// credit card swipe, then Reload; the last of the activity's events once it is over.
        /// </summary>
        private string ReloadByCard(Action beforeSwipe = null)
        {
            StartHeartland();
            // The credit card holds 50 on the payment server.
            Host.Portico.Cards[CreditTrack] = 50m;
            var info = LookUp();
            var results = new ConcurrentQueue<string>();
            var reload = Session.GetActivity<iStoredValueCreditReloadActivity>(true);
            reload.ValidMsrSwipe += (s, e) => results.Enqueue("swipe");
            reload.CreditReloadSuccess += (s, e) => results.Enqueue("success");
            reload.CreditReloadFailure += (s, e) => results.Enqueue("failure");
            reload.SetInfoTransaction(info);
            reload.SetReloadAmount(20m);
            // Runs before the swipe, so a change made here is in force for the charge and the
            // load.
            beforeSwipe?.Invoke();

            Swiper.Swipe(CreditTrack, CreditMasked);
            // The swipe is accepted at once, before Reload runs.
            Assert.Equal(new[] { "swipe" }, results);
            reload.Reload();
            // The swipe plus one result; the last entry tells success from failure.
            Assert.True(WaitFor(() => results.Count == 2, 10000));
            return results.Last();
        }

        [DatabaseFact]
        public void ACardReloadChargesTheCardAndLoadsTheAccount()
        {
            Assert.Equal("success", ReloadByCard());
            // 50 - 20 = 30 on the card and 8 + 20 = 28 on the account.
            Assert.Equal(30m, Host.Portico.Cards[CreditTrack]);
            Assert.Equal(28m, Host.TalveNo.Balance(CardNumber));
        }

        [DatabaseFact]
        public void WhenTheLoadFailsAfterTheCardWasChargedTheChargeIsVoided()
        {
            // The stored-value service stops taking the kiosk's requests.
            Assert.Equal("failure", ReloadByCard(() => Host.TalveNo.Token = "rotated"));
            Assert.True(WaitFor(() => Reversal()?.Status == "SUCCESS"));
            // The void put the card back to 50, and the account was never loaded.
            Assert.Equal(50m, Host.Portico.Cards[CreditTrack]);
            Assert.Equal(8m, Host.TalveNo.Balance(CardNumber));
        }

        [DatabaseFact]
        public void ASwipeThatCannotPayTheReloadIsClearedAtTheTerminal()
        {
            // The Lynk client with a mock Castles terminal. The stored-value address is the host's
            // base address plus the API prefix without its first character.
            Start("Devices.CastlesTerminal", "mock", "CreditHandler.Client", "Lynk", "CreditHandler.Heartland.TalveNoUri", Host.BaseUri + TalveNoApi.Prefix.Substring(1));
            var terminal = (MockCastlesTerminal)Devices.GetDevice<iCastlesTerminal>();
            int valid = 0;
            var reload = Session.GetActivity<iStoredValueCreditReloadActivity>(true);
            reload.ValidMsrSwipe += (s, e) => valid++;

            // A stored-value card can't pay for its own reload.
            reload.SetReloadAmount(10m);
            PaymentClientTests.Swipe(terminal, CardNumber);
            Assert.Equal(0, valid);
            // The one sale command sent to the terminal has an amount of 0.
            Assert.Equal(0m, terminal.Commands.OfType<SaleTransactionCommand>().Single().Amount);
        }

        [DatabaseFact]
        public void APromotionCodeScannedOrTypedIsRedeemedOnTheAccountAndAnUnknownOneIsRefused()
        {
            StartHeartland();
            Host.TalveNo.SetPromotion("WELCOME5", 5m);
            var info = LookUp();
            var results = new ConcurrentQueue<TransactionDto>();
            string scanned = null;
            var promo = Session.GetActivity<iStoredValueRedeemPromoActivity>(true);
            promo.BarcodeScanned += (s, code) => scanned = code;
            promo.RedeemPromoSuccess += (s, transaction) => results.Enqueue(transaction);
            promo.RedeemPromoFailure += (s, transaction) => results.Enqueue(transaction);

            // The scanned code reaches the promotion screen through its BarcodeScanned event and
            // is then redeemed.
            Scanner.OnBarcodeScanned("WELCOME5");
            promo.SetInfoTransaction(info);
            promo.Redeem(scanned);
            Assert.True(WaitFor(() => results.Count == 1));
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, results.Last().Status);
            // 8 + 5 = 13 after the promotion.
            Assert.Equal(13m, results.Last().StoredValueInfo.Balance);
            Assert.True(WaitFor(() => Session.GetActivity<iStoredValueActivity>(false).IsFocused));

            Session.GetActivity<iStoredValueRedeemPromoActivity>(true);
            promo.SetInfoTransaction(info);
            // An unknown code fails, and the server balance stays at 13.
            promo.Redeem("NOSUCHCODE");
            Assert.True(WaitFor(() => results.Count == 2));
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, results.Last().Status);
            Assert.Equal(13m, Host.TalveNo.Balance(CardNumber));
        }
    }
}
