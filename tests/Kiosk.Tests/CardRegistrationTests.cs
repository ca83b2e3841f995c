using System;
using System.Collections.Concurrent;
using System.Linq;
using Kiosk.Ui.Activities;
using KioskServers;
using SessionService;
using USATCardManager;
using Xunit;

namespace Kiosk.Tests
{
    /// <summary>
    /// Stored-value card sign-up with the USAT (Moneris) client, its card-registration service
    /// pointed at the stand-in.
    /// </summary>
    public class CardRegistrationTests : StoredValueTest
    {
        /// <summary>
        /// The encrypted track and the masked track are passed to Swiper.Swipe together, as one
        /// card.
        /// </summary>
        private const string MoreTrack = "E3-MORE-0001";
        private const string MoreMasked = ";639621******0001=4912?";

        private void StartUsat()
        {
            var ePort = Host.BaseUri + EPortApi.Prefix.Substring(1);
            Start(Swiper, "CreditHandler.Client", "USATMoneris", "CreditHandler.USAT.CARDSWIPE_PROXIMITY.Uri", ePort, "CreditHandler.USAT.ECOMMERCE.Uri", ePort,
                "CreditHandler.USAT.CardRegistrationUri", Host.BaseUri + CardRegistrationApi.Prefix.Substring(1), "CreditHandler.TransactionTimeoutSeconds", "1");
        }

        [DatabaseFact]
        public void AStoredValueCardSwipedForSignUpGivesItsMaskedTrackAndAnyOtherCardNothing()
        {
            StartUsat();
            var swiped = new ConcurrentQueue<string>();
            // As SVCSwipeCardViewModel drives it.
            var signUp = Session.GetActivity<iSVCRegistrationActivity>(true);
            signUp.CardSwiped += (s, track) => swiped.Enqueue(track);

            Swiper.Swipe(MoreTrack, MoreMasked);
            Swiper.Swipe("E3-CREDIT-0001", ";405501******1111=1812?");
            // ConcurrentQueue enumerates in enqueue order, so this checks the order of the two
            // swipes as well as their values.
            Assert.Equal(new[] { MoreMasked, string.Empty }, swiped);

            // The operator menu (the door opened and closed) hands the unfinished sign-up back.
            Session.Complete(Session.GetActivity<iOperatorMenuActivity>(true));
            // The unfinished sign-up is expected to have focus again before it is completed.
            Focused<iSVCRegistrationActivity>();
            Session.Complete(signUp);
            Assert.True(Session.IsIdle);
        }

        [DatabaseFact]
        public void ARegistrationIsAnsweredSuccessFailureOrTimeoutAndAFailureBecomesAnAlert()
        {
            StartUsat();
            // As App.InitServices builds them.
            var alerts = new AlertService.AlertService(Devices, new TemperatureMonitorService.TemperatureMonitorService(Devices, Configuration), Session, CreditHandler);
            var cards = new USATCardManagerService(alerts, Configuration);
            var results = new ConcurrentQueue<CardRegistrationResult>();
            cards.RegistrationSubmitted += (s, result) => results.Enqueue(result);
            // Notes how many results have arrived, submits, waits for one more, and returns the
            // newest. It relies on RegistrationSubmitted firing once for each submission.
            CardRegistrationResult Register(string cardNumber)
            {
                int count = results.Count;
                // As SVCConfirmationViewModel submits it.
                cards.RegisterNewCard(new CardRegistration { CardNumber = cardNumber, CardSecurityCode = "1234", CommunicationType = CardRegistrationCommunicationType.Mobile, MobileNumber = "5550100", EmailAddress = string.Empty, FirstName = "Pat", LastName = "Lee", Password = "secret" });
                Assert.True(WaitFor(() => results.Count > count));
                return results.Last();
            }

            var registered = Register("6396210000000001");
            Assert.Equal(RegistrationResult.SUCCESS, registered.RegistrationResult);
            Assert.Equal("Welcome Pat, your confirmation was sent to 5550100", registered.Message);
            Assert.Equal("Lee", (string)Host.CardRegistration.Registration("6396210000000001")["LastName"]);

            // Registering the same card a second time is answered ERROR.
            Assert.Equal(RegistrationResult.ERROR, Register("6396210000000001").RegistrationResult);
            Host.CardRegistration.MarkInvalid("6396210000000002");
            Assert.Equal("This card is not valid for registration", Register("6396210000000002").Message);
            // Each alert names the card by its last four digits, so 6396210000000001 gives "Card
            // ending 0001".
            Assert.Equal(new[] { "CardRegistrationFailure:Card ending 0001: This card is already registered", "CardRegistrationFailure:Card ending 0002: This card is not valid for registration" }, AlertServiceTests.Alerts());

            // A 3-second delay outlasts the one-second timeout set in StartUsat, so the answer is
            // TIMEOUT. The alert count stays at 2, so a timeout adds no alert.
            Host.CardRegistration.Delay = TimeSpan.FromSeconds(3);
            Assert.Equal(RegistrationResult.TIMEOUT, Register("6396210000000003").RegistrationResult);
            Assert.Equal(2, AlertServiceTests.Alerts().Length);
        }
    }
}
