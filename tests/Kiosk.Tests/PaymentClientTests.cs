/*
 * Runs card, stored-value and reload transactions end to end through the Heartland, USAT, Nayax
 * and Castles clients, against a ServerHost that the constructor starts on a free local port and
 * Dispose stops. Each test first seeds the host's cards, accounts, terminals or credentials, then
 * calls Start with flat name/value setting pairs. It then submits TransactionDto objects through
 * Run, which blocks until the status is SUCCESS or FAILURE. Balances are checked both on the
 * returned transaction and on the host's own records, so a pass shows that the client's result and
 * the gateway's state agree. Authorization and batching are driven by calling the client directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text.RegularExpressions;
using CreditHandler;
using CreditHandler.Commands.GlobalConnectCastles;
using DeviceService.Devices;
using Kiosk.Database;
using KioskServers;
using Xunit;

namespace Kiosk.Tests
{
    /// <summary>
    /// Each payment client, picked by CreditHandler.Client and pointed by its settings at the
    /// gateway stand-ins in stubs/Servers on 127.0.0.1, with the project's mock terminals.
    /// </summary>
    public class PaymentClientTests : CreditHandlerTest
    {
        /// <summary>
        /// The plain tracks are the keys of host.Portico.Cards and of the host.EPort cards, so the
        /// balance asserts look cards up by them. The masked tracks are what Card stores beside
        /// them.
        /// </summary>
        private const string CreditTrack = "E3-CREDIT-0001";
        private const string CreditMasked = ";405501******1111=1812?";
        /// <summary>
        /// The account key in TalveNo and in Lynx. The stored-value masked track carries the same
        /// number, and the tests pass that masked track as the card's track.
        /// </summary>
        private const string StoredValueNumber = "6277220000000001";
        private const string StoredValueMasked = ";6277220000000001=4912?";
        /// <summary>
        /// Tied to a TalveNo account by SetAccount and used as a Lynx card key, so a cash reload or
        /// promo redemption can find the account without a swipe.
        /// </summary>
        private const string Barcode = "12345678901234";
        private const string MoreTrack = "E3-MORE-0001";
        private const string MoreMasked = ";639621******0001=4912?";

        /// <summary>
        /// A field initializer, so each test instance gets its own host and port. xUnit creates one
        /// instance per test.
        /// </summary>
        private readonly ServerHost host = new ServerHost(ServerHost.GetFreePort());

        public PaymentClientTests()
        {
            // Set before Start because HeartlandSettings copies this token into the client's
            // TalveNoToken setting, so the client and the host hold the same value.
            host.TalveNo.Token = "talveno-token";
            host.Start();
        }

        public override void Dispose()
        {
            // The host is stopped only after the base class's own teardown has run.
            base.Dispose();
            host.Stop();
        }

        private string At(string prefix)
        {
            // Drops the prefix's first character before appending it to BaseUri, the same way
            // HeartlandSettings builds its two URIs.
            return host.BaseUri + prefix.Substring(1);
        }

        /// <summary>
        /// The settings pointing the client at the host's Portico and TalveNo stand-ins, which
        /// hold the credentials and the token they carry.
        /// </summary>
        internal static string[] HeartlandSettings(ServerHost host, string client, params string[] settings)
        {
            // The password given here must equal the Password setting below.
            // PorticoRefusesAnotherPassword changes only the setting, so the two no longer match.
            host.Portico.SetCredentials(122218, 122246, 6215059, "kiosk", "portico-pw");
            // Extra pairs are appended after the defaults. A repeated name, such as the password
            // override in PorticoRefusesAnotherPassword, therefore comes after the default value.
            return new[] { "CreditHandler.Client", client, "CreditHandler.Heartland.Uri", host.BaseUri + PorticoApi.Prefix.Substring(1), "CreditHandler.Heartland.TalveNoUri", host.BaseUri + TalveNoApi.Prefix.Substring(1), "CreditHandler.Heartland.TalveNoToken", host.TalveNo.Token, "CreditHandler.Heartland.Username", "kiosk", "CreditHandler.Heartland.Password", "portico-pw" }.Concat(settings).ToArray();
        }

        /// <summary>
        /// A card as its reader hands it over, classified through the service as the UI has it done.
        /// </summary>
        private CardData Card(string track, string masked)
        {
            // Every card built here carries the same key serial number. Only the track and masked
            // track differ between cards.
            var card = new CardData { Track2 = track, Track2Masked = masked, KeySerialNumber = "FFFF9876543210E00001" };
            // The call's result is not used; the same card object is returned. Whatever
            // classification the service records on it travels with the card into the transaction.
            service.GetCardDataType(card);
            return card;
        }

        /// <summary>
        /// Submits the transaction and waits for its final status.
        /// </summary>
        private TransactionDto Run(TransactionDto transaction)
        {
            service.SubmitTransaction(transaction);
            // OPENAUTH does not count as finished. An authorization that stays open fails this
            // assertion, which is why the Heartland test calls CreditAuth directly instead of
            // going through Run.
            Assert.True(WaitFor(() => transaction.Status == CreditHandlerTransactionStatus.SUCCESS || transaction.Status == CreditHandlerTransactionStatus.FAILURE), transaction.TransactionType + " did not finish");
            return transaction;
        }

        private TransactionDto CardSale(CardData card)
        {
            // NewSale totals 5.90, the amount the Castles test reads off the terminal's sale
            // command. The balance asserts in this file are worked from that figure.
            return new TransactionDto { TransactionType = TransactionType.AUTH_PURCHASE, TransactionMethod = TransactionMethod.CARD, Sale = NewSale(), CardSwipes = { card } };
        }

        [DatabaseFact]
        public void HeartlandCardSalesAreApprovedWhileTheCardCoversThemVoidedAndAuthorizationsBatched()
        {
            Start(HeartlandSettings(host, "Heartland"));
            // IsType returns the client typed as Heartland, so the test can call CreditAuth and
            // BatchTransactions on it directly.
            var heartland = Assert.IsType<Heartland>(service.Client);
            host.Portico.Cards[CreditTrack] = 10m;
            string reversed = null;
            // Keeps only the latest reversal message, which the void below checks.
            service.TransactionReversed += (s, e) => reversed = e;

            var sale = Run(CardSale(Card(CreditTrack, CreditMasked)));
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, sale.Status);
            // 10 minus the 5.90 sale leaves 4.10.
            Assert.Equal(4.10m, host.Portico.Cards[CreditTrack]);
            // 4.10 no longer covers a second 5.90 sale, so the gateway declines it.
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, Run(CardSale(Card(CreditTrack, CreditMasked))).Status);

            // A credit void refers to the sale by TransactionId2, whereas the stored-value
            // reversal later refers to TransactionId.
            var voided = Run(new TransactionDto { TransactionType = TransactionType.REVERSAL, TransactionMethod = TransactionMethod.CARD, TransactionId = sale.TransactionId2, Sale = NewSale() });
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, voided.Status);
            Assert.StartsWith("Heartland CreditReversal: Transaction - Success", reversed);
            // The void puts the 5.90 back, restoring 10.
            Assert.Equal(10m, host.Portico.Cards[CreditTrack]);

            // An authorization waits for the batch loop, which hands its OPENAUTH transactions over.
            var authorization = CardSale(Card(CreditTrack, CreditMasked));
            heartland.CreditAuth(authorization);
            Assert.Equal(CreditHandlerTransactionStatus.OPENAUTH, authorization.Status);
            // The list stands in for what the batch loop collects. Batching moves the
            // authorization from OPENAUTH to SUCCESS.
            heartland.BatchTransactions(new List<TransactionDto> { authorization });
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, authorization.Status);
            // The open batch holds exactly this authorization, by its id parsed as a number.
            Assert.Equal(new[] { long.Parse(authorization.TransactionId) }, host.Portico.OpenBatch);
        }

        [DatabaseFact]
        public void PorticoRefusesAnotherPassword()
        {
            Start(HeartlandSettings(host, "Heartland", "CreditHandler.Heartland.Password", "wrong"));
            host.Portico.Cards[CreditTrack] = 10m;

            var sale = Run(CardSale(Card(CreditTrack, CreditMasked)));
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, sale.Status);
            Assert.Contains("Authentication Error", sale.TransactionResult);
            // The refused sale leaves the balance untouched.
            Assert.Equal(10m, host.Portico.Cards[CreditTrack]);
        }

        [DatabaseFact]
        public void WithTheSampleFileAndTheShippedSettingsTheKioskProvisionsAndAHeartlandSaleOfItsCardIsPaid()
        {
            // As KioskServers reads its file, and the shipped settings pointed at this test's port.
            host.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.json"));
            Directory.CreateDirectory("Config");
            File.WriteAllText("Config/Configuration.xml", Regex.Replace(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "Configuration.xml")), @"127\.0\.0\.1:\d+", "127.0.0.1:" + host.Port));
            Start("CreditHandler.Client", "Heartland");
            var middleware = new MiddlewareService.MiddlewareService(deviceService, new TemperatureMonitorService.TemperatureMonitorService(deviceService, configuration), service, configuration, 5);
            middleware.Start();
            // Provisioning has finished only once the host has issued an API key and the kiosk has
            // saved that same key in its configuration.
            Assert.True(WaitFor(() => host.Middleware.ApiKey != null && configuration.GetValue("Middleware.MiddlewareApiKey") == host.Middleware.ApiKey));
            // The middleware is stopped before the card step, which does not need it.
            middleware.Stop();

            CardData swiped = null;
            var reader = (MockMagneticStripeReader)deviceService.GetDevice<iCardReader>();
            reader.CardRead += (s, card) => swiped = card;
            // The next line uses swiped at once, so this relies on CardRead being raised before
            // OnMagstripeScanned returns.
            reader.OnMagstripeScanned();
            service.GetCardDataType(swiped);
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, Run(CardSale(swiped)).Status);
            // With the 5.90 sale, 94.10 means the card loaded from sample.json started at 100.
            Assert.Equal(94.10m, host.Portico.Cards[swiped.Track2]);
        }

        [DatabaseFact]
        public void HeartlandStoredValueAnswersTheBalanceTakesPurchasesItCoversAndGivesAReversedOneBack()
        {
            Start(HeartlandSettings(host, "Heartland"));
            // The asserts below read 8 as the balance and 40 as the Points_Balance attribute.
            host.TalveNo.SetAccount(StoredValueNumber, 8m, 40);
            // The masked string is used as the track too, so the card carries the account number
            // in clear.
            var card = Card(StoredValueMasked, StoredValueMasked);

            var balance = Run(new TransactionDto { TransactionType = TransactionType.BALANCE_INQUIRY, TransactionMethod = TransactionMethod.CARD, CardSwipes = { card } });
            Assert.Equal(8m, balance.StoredValueInfo.Balance);
            Assert.Equal("40", balance.StoredValueInfo.Attributes["Points_Balance"]);

            var purchase = Run(CardSale(card));
            // 8 minus 5.90 leaves 2.10.
            Assert.Equal(2.10m, purchase.StoredValueInfo.Balance);
            var declined = Run(CardSale(card));
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, declined.Status);
            // 2.10 cannot cover 5.90. The failure is flagged as insufficient funds, not just as a
            // decline.
            Assert.True(declined.InsufficientFunds);

            // The reversal names the purchase by TransactionId and swipes the card again.
            var reversal = Run(new TransactionDto { TransactionType = TransactionType.REVERSAL, TransactionMethod = TransactionMethod.CARD, TransactionId = purchase.TransactionId, CardSwipes = { card } });
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, reversal.Status);
            // Checked on the host: the 5.90 is returned and the account is back at 8.
            Assert.Equal(8m, host.TalveNo.Balance(StoredValueNumber));
        }

        [DatabaseFact]
        public void HeartlandStoredValueIsReloadedWithCashOrOnceTheCardPaidAndByAPromotionCode()
        {
            Start(HeartlandSettings(host, "Heartland"));
            // The Barcode links this account to the cash reload and the promo below, neither of
            // which swipes a card.
            host.TalveNo.SetAccount(StoredValueNumber, 1m, 0, true, Barcode);
            host.TalveNo.SetPromotion("WELCOME5", 5m);
            host.Portico.Cards[CreditTrack] = 30m;

            var cash = Run(new TransactionDto { TransactionType = TransactionType.RELOAD, TransactionMethod = TransactionMethod.CASH, ReloadAmount = 10m, Barcode = Barcode });
            // 1 plus 10 in cash gives 11.
            Assert.Equal(11m, cash.StoredValueInfo.Balance);

            // Two swipes: the stored-value card to reload first, then the credit card that pays
            // for it.
            var card = Run(new TransactionDto { TransactionType = TransactionType.RELOAD, TransactionMethod = TransactionMethod.CARD, ReloadAmount = 20m, CardSwipes = { Card(StoredValueMasked, StoredValueMasked), Card(CreditTrack, CreditMasked) } });
            // ReloadTransaction is the credit charge behind the reload, with its own status.
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, card.ReloadTransaction.Status);
            Assert.Equal(31m, card.StoredValueInfo.Balance);
            // The credit card pays 20 of its 30, leaving 10, while the account goes from 11 to 31.
            Assert.Equal(10m, host.Portico.Cards[CreditTrack]);

            var promo = Run(new TransactionDto { TransactionType = TransactionType.REDEEM_PROMO_CODE, TransactionMethod = TransactionMethod.BARCODE, PromoCode = "WELCOME5", Barcode = Barcode });
            // The 5 promotion brings 31 to 36.
            Assert.Equal(36m, promo.StoredValueInfo.Balance);
            using (var db = new EfDbContext())
            {
                // Only the cash and card reloads leave rows, in Id order; the promo redemption
                // adds none.
                Assert.Equal(new[] { 10m, 20m }, db.Reloads.OrderBy(x => x.Id).Select(x => x.ReloadAmount).ToArray());
            }
        }

        /// <summary>
        /// Configures two USAT terminals: one for card swipes and one for e-commerce. Passing
        /// rotatedWebPassword changes the host's e-commerce password while the kiosk is still
        /// configured with web-pw.
        /// </summary>
        private void StartUsat(string rotatedWebPassword = null)
        {
            host.EPort.SetTerminal("K3-SWIPE", "kiosk", "swipe-pw");
            host.EPort.SetTerminal("EC-WEB", "kiosk", "web-pw");
            if (rotatedWebPassword != null)
            {
                host.EPort.RotatePassword("EC-WEB", rotatedWebPassword);
            }
            // The asserts read 1001 as the account id and 77 as the consumerId attribute. 20 and
            // 100 are the opening balances.
            host.EPort.SetCard(MoreTrack, 1001, 77, 20m);
            host.EPort.SetCard(CreditTrack, 2001, 0, 100m);
            var settings = new List<string> { "CreditHandler.Client", "USAT" };
            // Each string splits on '=' into terminal type, serial number and password.
            foreach (var terminal in new[] { "CARDSWIPE_PROXIMITY=K3-SWIPE=swipe-pw", "ECOMMERCE=EC-WEB=web-pw" }.Select(x => x.Split('=')))
            {
                var key = "CreditHandler.USAT." + terminal[0] + ".";
                // For example, the first entry yields CreditHandler.USAT.CARDSWIPE_PROXIMITY.Uri,
                // Username, Password swipe-pw and SerialNumber K3-SWIPE.
                settings.AddRange(new[] { key + "Uri", At(EPortApi.Prefix), key + "Username", "kiosk", key + "Password", terminal[2], key + "SerialNumber", terminal[1] });
            }
            Start(settings.ToArray());
            Assert.IsType<USAT>(service.Client);
        }

        [DatabaseFact]
        public void USATAnswersTheBalanceByCardAndByTheTokenItIssuedUntilTheTokenIsRemoved()
        {
            StartUsat();
            var more = Card(MoreTrack, MoreMasked);

            var byCard = Run(new TransactionDto { TransactionType = TransactionType.BALANCE_INQUIRY, TransactionMethod = TransactionMethod.CARD, CardSwipes = { more } });
            Assert.Equal(20m, byCard.StoredValueInfo.Balance);
            Assert.Equal("77", byCard.StoredValueInfo.Attributes["consumerId"]);

            // The billing postal code travels in StoredValueInfo attributes along with the swiped
            // card.
            var register = Run(new TransactionDto { TransactionType = TransactionType.REGISTER_TOKEN, TransactionMethod = TransactionMethod.CARD, CardSwipes = { more }, StoredValueInfo = new AccountInfo { Attributes = new Dictionary<string, string> { ["billingPostalCode"] = "30301" } } });
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, register.Status);
            // The balance is asked for by the issued token alone, with no card swipe.
            var byToken = Run(new TransactionDto { TransactionType = TransactionType.BALANCE_INQUIRY, TransactionMethod = TransactionMethod.TOKEN, Token = register.Token });
            Assert.Equal("1001", byToken.StoredValueInfo.AccountId);
            Assert.Equal(20m, byToken.StoredValueInfo.Balance);

            // Unregistering passes the account info that the token lookup returned.
            var unregister = Run(new TransactionDto { TransactionType = TransactionType.UNREGISTER_TOKEN, TransactionMethod = TransactionMethod.TOKEN, Token = register.Token, StoredValueInfo = byToken.StoredValueInfo });
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, unregister.Status);
            // Once the token is removed, the same token lookup fails.
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, Run(new TransactionDto { TransactionType = TransactionType.BALANCE_INQUIRY, TransactionMethod = TransactionMethod.TOKEN, Token = register.Token }).Status);
        }

        [DatabaseFact]
        public void USATChargesWhileTheBalanceCoversResendsUnderTheNewIdAndBatchesWhatItCharged()
        {
            StartUsat();
            var usat = (USAT)service.Client;
            string authorizationFailure = null;
            service.AuthorizationFailure += (s, e) => authorizationFailure = e;

            var charge = Run(CardSale(Card(MoreTrack, MoreMasked)));
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, charge.Status);
            // 20 minus 5.90 leaves 14.10.
            Assert.Equal(14.10m, charge.StoredValueInfo.Balance);

            // Sent under an id the processor has seen, the charge goes again under the one it gives.
            var resent = CardSale(Card(MoreTrack, MoreMasked));
            // The id of the charge already made is reused to trigger a resend.
            resent.TransactionId = charge.TransactionId;
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, Run(resent).Status);
            Assert.NotEqual(charge.TransactionId, resent.TransactionId);
            // Both charges landed: 14.10 minus 5.90 leaves 8.20.
            Assert.Equal(8.20m, host.EPort.Balance(1001));

            // A balance of 5 is below the 5.90 sale.
            host.EPort.SetCard(MoreTrack, 1001, 77, 5m);
            var declined = Run(CardSale(Card(MoreTrack, MoreMasked)));
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, declined.Status);
            Assert.True(declined.InsufficientFunds);

            // The host now expects a different password, so the kiosk's swipe-pw is refused. The
            // failure message is raised through AuthorizationFailure.
            host.EPort.SetTerminal("K3-SWIPE", "kiosk", "changed");
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, Run(CardSale(Card(MoreTrack, MoreMasked))).Status);
            Assert.StartsWith("CreditSale chargeEncrypted: AUTHENTICATION_FAILURE", authorizationFailure);

            // The batch loop hands OPENAUTH transactions over; a charge is batched once.
            host.EPort.SetTerminal("K3-SWIPE", "kiosk", "swipe-pw");
            // The charge is put back to OPENAUTH, as the batch loop would hand it over.
            charge.Status = CreditHandlerTransactionStatus.OPENAUTH;
            usat.BatchTransactions(new List<TransactionDto> { charge });
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, charge.Status);
            // Batching the same charge a second time fails.
            usat.BatchTransactions(new List<TransactionDto> { charge });
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, charge.Status);
        }

        [DatabaseFact]
        public void USATReloadsWithCashOrFromACreditCardAndTheDailyUpdateSavesTheRotatedPassword()
        {
            StartUsat("web-pw-2");
            var more = Card(MoreTrack, MoreMasked);
            // The account info is reused by both reloads below.
            var account = Run(new TransactionDto { TransactionType = TransactionType.BALANCE_INQUIRY, TransactionMethod = TransactionMethod.CARD, CardSwipes = { more } }).StoredValueInfo;

            var cash = Run(new TransactionDto { TransactionType = TransactionType.RELOAD, TransactionMethod = TransactionMethod.CASH, ReloadAmount = 10m, StoredValueInfo = account, CardSwipes = { more } });
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, cash.Status);
            // 20 plus 10 in cash gives 30.
            Assert.Equal(30m, host.EPort.Balance(1001));

            // The second swipe is the credit card that pays for the reload.
            var card = Run(new TransactionDto { TransactionType = TransactionType.RELOAD, TransactionMethod = TransactionMethod.CARD, ReloadAmount = 5m, StoredValueInfo = account, CardSwipes = { more, Card(CreditTrack, CreditMasked) } });
            Assert.Equal(35m, card.StoredValueInfo.Balance);
            // The account goes from 30 to 35 and the credit card from 100 to 95.
            Assert.Equal(95m, host.EPort.Balance(2001));

            // The update pass runs a second after the client starts.
            string Saved()
            {
                using (var db = new EfDbContext())
                {
                    return db.Settings.Single(x => x.Name == "CreditHandler.USAT.ECOMMERCE.Password").Value;
                }
            }
            // The kiosk's password is saved as the one the host rotated to, and the host still
            // accepts it.
            Assert.True(WaitFor(() => Saved() == "web-pw-2"));
            Assert.Equal("web-pw-2", host.EPort.Password("EC-WEB"));
        }

        [DatabaseFact]
        public void NayaxSellsAsTheTerminalAnswersAndKeepsLynxCreditWithTheTokenItGetsAndAReloadRowForEachReload()
        {
            host.Lynx.Username = "kiosk";
            host.Lynx.Password = "lynx-pw";
            host.Lynx.Cards[Barcode] = 7.50m;
            host.Lynx.Cards[StoredValueNumber] = 0m;
            // Only the Lynx account settings are given. Sales go to the mock Nayax terminal, not a
            // server.
            Start("CreditHandler.Client", "Nayax", "CreditHandler.NayaxLynx.Url", At(LynxApi.Prefix), "CreditHandler.NayaxLynx.Username", "kiosk", "CreditHandler.NayaxLynx.Password", "lynx-pw");
            Assert.IsType<Nayax>(service.Client);
            var terminal = (MockNayaxTerminal)deviceService.GetDevice<iNayaxTerminal>();

            // The transaction has only a Sale, so the terminal's answer decides the result.
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, Run(new TransactionDto { Sale = NewSale() }).Status);
            terminal.Approve = false;
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, Run(new TransactionDto { Sale = NewSale() }).Status);

            var balance = Run(new TransactionDto { TransactionType = TransactionType.BALANCE_INQUIRY, TransactionMethod = TransactionMethod.BARCODE, Barcode = Barcode });
            Assert.Equal(7.50m, balance.StoredValueInfo.Balance);
            // Two reloads queued together, at the start of a second, both finish within it.
            Thread.Sleep(1000 - DateTime.Now.Millisecond);
            // Submitted without waiting, so it is queued alongside the next reload.
            service.SubmitTransaction(new TransactionDto { TransactionType = TransactionType.RELOAD, TransactionMethod = TransactionMethod.CASH, ReloadAmount = 2.00m, Barcode = StoredValueNumber });
            var reload = Run(new TransactionDto { TransactionType = TransactionType.RELOAD, TransactionMethod = TransactionMethod.CASH, ReloadAmount = 2.50m, Barcode = Barcode });
            // 7.50 plus 2.50 gives 10.
            Assert.Equal(10m, reload.StoredValueInfo.Balance);
            // The first reload was never awaited, so the test polls until both reload rows are
            // saved.
            Assert.True(WaitFor(() =>
            {
                using (var db = new EfDbContext())
                {
                    return db.Reloads.Count() == 2;
                }
            }));
            Assert.Equal(10m, host.Lynx.Cards[Barcode]);
            // The other card goes from 0 to 2.
            Assert.Equal(2m, host.Lynx.Cards[StoredValueNumber]);
        }

        /// <summary>
        /// The terminal reports a card swipe: a stored-value card's number, or none for a credit card.
        /// </summary>
        internal static void Swipe(MockCastlesTerminal terminal, string storedValueNumber)
        {
            // Report has the terminal send a SessionBeginCommand, which this lambda fills in as a
            // successful swipe.
            terminal.Report(command =>
            {
                var session = (SessionBeginCommand)command;
                session.Result = GCCastlesTransactionResult.SUCCESS;
                session.StoredValueCardNumber = storedValueNumber;
            });
        }

        [DatabaseFact]
        public void CastlesPushesItsSettingsHearsSwipesAndHeartbeatsSellsOnTheTerminalAndReboots()
        {
            // The asserts below show 30, 2 and 4 pushed as RETRYINTERVAL, MAXRETRIES and
            // PIGGYBACKRETRIES, in that order.
            Start(HeartlandSettings(host, "Castles", "CreditHandler.Lynk.RetryInterval", "30", "CreditHandler.Lynk.MaxNumberAttempts", "2", "CreditHandler.Lynk.MaxNumberPiggybackAttempts", "4"));
            var castles = Assert.IsType<CastlesPay>(service.Client);
            var terminal = (MockCastlesTerminal)deviceService.GetDevice<iCastlesTerminal>();

            // The terminal answers the settings request with its own (none set): the kiosk's are pushed.
            Assert.True(WaitFor(() => terminal.Commands.OfType<SetSettingsCommand>().Count() == 3));
            Assert.Equal(new[] { "RETRYINTERVAL 30", "MAXRETRIES 2", "PIGGYBACKRETRIES 4" }, terminal.Commands.OfType<SetSettingsCommand>().Select(x => x.Setting + " " + x.Value));

            CardData swiped = null;
            string pending = null;
            ((iCreditHandlerSwipe)castles).CardSwiped += (s, card) => swiped = card;
            service.PendingOfflineTransactions += (s, e) => pending = e;
            Swipe(terminal, StoredValueNumber);
            Assert.Equal(CardType.StoredValue, swiped.CardType);
            Assert.Equal(StoredValueNumber, swiped.Track2);

            // A heartbeat reports the terminal's IP address and its count of pending offline
            // transactions.
            terminal.Report(command =>
            {
                var heartbeat = (SessionBeginCommand)command;
                heartbeat.Result = GCCastlesTransactionResult.HEARTBEAT;
                heartbeat.IpAddress = "10.0.0.7";
                heartbeat.PendingTransactions = 2;
            });
            Assert.Equal("10.0.0.7", terminal.IpAddress);
            Assert.Equal(2, service.GetPendingTransactionsCount());
            // A pending count of 2 is both stored by the service and announced through
            // PendingOfflineTransactions.
            Assert.Equal("There are 2 offline transactions pending", pending);

            // Answer is set before the sale so the terminal approves it as GC-1.
            terminal.Answer = command =>
            {
                if (command is SaleTransactionCommand sale)
                {
                    sale.Result = GCCastlesTransactionResult.SUCCESS;
                    sale.TransactionId = "GC-1";
                }
            };
            // A null number reports a credit card, which replaces the stored-value card in swiped.
            Swipe(terminal, null);
            var purchase = Run(CardSale(swiped));
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, purchase.Status);
            Assert.Equal("GC-1", purchase.TransactionId);
            // Exactly one sale command was sent, for the 5.90 total.
            Assert.Equal(5.90m, terminal.Commands.OfType<SaleTransactionCommand>().Single().Amount);

            castles.RebootTerminal();
            // Rebooting sends a ResetCommand as the terminal's latest command.
            Assert.IsType<ResetCommand>(terminal.Commands.Last());
        }

        [DatabaseFact]
        public void CastlesStoredValueSwipesArePaidAndReloadedThroughHeartland()
        {
            // The Castles client with Heartland settings, so stored-value swipes are handled
            // through TalveNo.
            Start(HeartlandSettings(host, "Castles"));
            host.TalveNo.SetAccount(StoredValueNumber, 10m);
            CardData swiped = null;
            ((iCreditHandlerSwipe)service.Client).CardSwiped += (s, card) => swiped = card;
            Swipe((MockCastlesTerminal)deviceService.GetDevice<iCastlesTerminal>(), StoredValueNumber);

            var balance = Run(new TransactionDto { TransactionType = TransactionType.BALANCE_INQUIRY, TransactionMethod = TransactionMethod.CARD, CardSwipes = { swiped } });
            Assert.Equal(10m, balance.StoredValueInfo.Balance);
            // 10 minus 5.90 leaves 4.10.
            Assert.Equal(4.10m, Run(CardSale(swiped)).StoredValueInfo.Balance);
            var reload = Run(new TransactionDto { TransactionType = TransactionType.RELOAD, TransactionMethod = TransactionMethod.CASH, ReloadAmount = 5m, CardSwipes = { swiped } });
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, reload.Status);
            // 4.10 plus the 5 cash reload gives 9.10, as the host records it.
            Assert.Equal(9.10m, host.TalveNo.Balance(StoredValueNumber));
        }
    }
}
