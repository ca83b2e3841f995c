/*
 * Tests the stored-value fingerprint activities in a Heartland session. The first test registers
 * an account's print, has a second registration refused, and then unregisters the print. The
 * second test identifies scanned prints by the identity they were enrolled under. It then
 * completes the identity check and lets a scanned barcode plus a print pay through checkout with
 * the account's token, checking the payment method and the balance left on the card.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CreditHandler;
using DeviceService.Devices;
using Kiosk.Database;
using Kiosk.Ui.Activities;
using SessionService;
using Xunit;

namespace Kiosk.Tests
{
    public class FingerprintActivityTests : StoredValueTest
    {
        /// <summary>
        /// Cast to the mock on each read so the test can raise scans on the registered
        /// iFingerprintScanner.
        /// </summary>
        private MockFingerprintScanner FingerprintScanner => (MockFingerprintScanner)Devices.GetDevice<iFingerprintScanner>();

        /// <summary>
        /// A single capture of the named finger, built by CheckoutActivityTests.Print, in the list
        /// form that both enrolment paths take.
        /// </summary>
        private static List<FingerprintData> Enrollment(string finger)
        {
            return new List<FingerprintData> { CheckoutActivityTests.Print(finger) };
        }

        [DatabaseFact]
        public void AnAccountsPrintIsRegisteredWithItsZipCodeOnceAndUnregistered()
        {
            StartHeartland();
            var info = LookUp(() => Swiper.Swipe(CardTrack));
            var results = new ConcurrentQueue<string>();
            // As FingerprintRegistrationProcessingViewModel drives it.
            var registration = Session.GetActivity<iStoredValueFingerprintRegistrationActivity>(true);
            registration.FingerprintRegistrationSuccess += (s, e) => results.Enqueue("registered");
            registration.FingerprintRegistrationFailure += (s, message) => results.Enqueue("refused " + message);
            // SetInfoTransaction comes before RegisterFingerprint and supplies the account that
            // was looked up from the swiped card.
            registration.SetInfoTransaction(info);

            registration.RegisterFingerprint(Enrollment("thumb"), "30301");
            Assert.True(WaitFor(() => results.Count == 1));
            Assert.Equal("registered", results.Last());
            // The stored print's TokenData is the card number, and the postal code passed in is
            // carried in the StoredValueInfo JSON of the REGISTER_TOKEN transaction.
            Assert.Equal(CardNumber, Fingerprints.GetAccountFingerprint(AccountId).TokenData);
            using (var db = new EfDbContext())
            {
                Assert.Contains("\"billingPostalCode\":\"30301\"", db.Transactions.Single(x => x.TransactionType == "REGISTER_TOKEN").StoredValueInfo);
            }
            Assert.Equal("FingerprintRegistrationSuccess", Alerts.Single().Subject);

            Session.GetActivity<iStoredValueFingerprintRegistrationActivity>(true);
            registration.SetInfoTransaction(info);
            registration.RegisterFingerprint(Enrollment("index"), "30301");
            // The account already holds a print, so this second call is refused with an empty
            // message; the result is read without WaitFor, so the refusal is expected by the time
            // the call returns.
            Assert.Equal("refused ", results.Last());

            // Unregistering reports through the same success event, so the third result is
            // "registered". Afterwards neither the account lookup nor identification finds the
            // thumb.
            registration.UnregisterFingerprint();
            Assert.True(WaitFor(() => results.Count == 3));
            Assert.Equal("registered", results.Last());
            Assert.Null(Fingerprints.GetAccountFingerprint(AccountId));
            Assert.Null(Fingerprints.IdentifyFingerprint(CheckoutActivityTests.Print("thumb").Fmd));
        }

        [DatabaseFact]
        public void APrintIsIdentifiedOnlyWhenEnrolledUnderTheIdentityGivenAndPaysWithItsAccountsToken()
        {
            AddProduct("W", "Water", 2.00m, "111");
            StartHeartland();
            Fingerprints.AddAccountFingerprint(AccountId, Enrollment("thumb"), CardNumber);
            var results = new ConcurrentQueue<string>();
            // As FingerprintIdentityViewModel and FingerprintScanViewModel drive it.
            var check = Session.GetActivity<iFingerprintActivity>(true);
            check.FingerprintScanned += (s, e) => results.Enqueue("scanned");
            check.InvalidFingerprint += (s, e) => results.Enqueue("invalid");
            // With no Identity set, the thumb is recognised and the index is not, which gives
            // "scanned" then "invalid".
            foreach (var finger in new[] { "thumb", "index" })
            {
                check.ScanFingerprint();
                FingerprintScanner.OnFingerprintScanned(CheckoutActivityTests.Print(finger));
            }
            // With Identity 4321 the thumb is invalid while its stored row does not carry that
            // identity; once the row is given 4321 and Start reloads the service, the same thumb
            // is scanned.
            check.Identity = "4321";
            check.ScanFingerprint();
            FingerprintScanner.OnFingerprintScanned(CheckoutActivityTests.Print("thumb"));
            using (var db = new EfDbContext())
            {
                db.Fingerprints.Single().Identity = "4321";
                db.SaveChanges();
            }
            // The service identifies from the prints it loaded at Start, so the edited identity is
            // seen only after this reload.
            Fingerprints.Start();
            check.ScanFingerprint();
            FingerprintScanner.OnFingerprintScanned(CheckoutActivityTests.Print("thumb"));
            Assert.Equal(new[] { "scanned", "invalid", "invalid", "scanned" }, results);

            // Back at the start, the print pays for a scanned product from the account.
            Session.Complete(check);
            TransactionDto paid = null;
            // The checkout activity is fetched once the session reports "Checkout", and the
            // success handler is attached from inside this event.
            Session.SessionActivityDetected += (s, message) =>
            {
                if (message == "Checkout")
                {
                    Session.GetActivity<iCheckoutActivity>(false).CheckoutSuccess += (sender, transaction) => paid = transaction;
                }
            };
            Scanner.OnBarcodeScanned("111");
            FingerprintScanner.OnFingerprintScanned(CheckoutActivityTests.Print("thumb"));
            Assert.True(WaitFor(() => paid != null));
            Assert.Equal(TransactionMethod.TOKEN, paid.TransactionMethod);
            // The balance is read from the host by card number, which checks that the token charge
            // reached the account the print was enrolled with.
            Assert.Equal(6m, Host.TalveNo.Balance(CardNumber));
        }
    }
}
