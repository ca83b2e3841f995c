// Stand-in for USAT's card-registration service as USATCardManager.USATCardManagerService calls
// it: point the kiosk's CreditHandler.USAT.CardRegistrationUri at
// http://127.0.0.1:<port>/cardregistration/. It holds the registrations it took, by card number,
// and the card numbers its caller marked invalid:
//   POST {CardNumber, CardSecurityCode, CommunicationType ("Email" | "Mobile"), EmailAddress,
//         FirstName, LastName, MobileNumber, Password}
//        -> 200 {Message} naming where the confirmation goes, and the registration is kept;
//           409 {Message} for a card already registered, 400 {Message} for a card marked invalid,
//           without a card number or security code, or without the address CommunicationType names
// Every answer waits Delay first (the kiosk's timeout case).
using System;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace KioskServers
{
    public class CardRegistrationApi : iRequestHandler
    {
        public const string Prefix = "/cardregistration/";

        private readonly object sync = new object();
        private readonly Dictionary<string, JObject> registrations = new Dictionary<string, JObject>();
        private readonly HashSet<string> invalid = new HashSet<string>();

        /// <summary>
        /// How long each request waits before it is answered.
        /// </summary>
        public TimeSpan Delay { get; set; }

        /// <summary>
        /// The registration held for the card number, or null.
        /// </summary>
        public JObject Registration(string cardNumber)
        {
            lock (sync)
            {
                return registrations.TryGetValue(cardNumber, out JObject registration) ? registration : null;
            }
        }

        /// <summary>
        /// Registrations of this card number are refused from now on.
        /// </summary>
        public void MarkInvalid(string cardNumber)
        {
            lock (sync)
            {
                invalid.Add(cardNumber);
            }
        }

        public void Handle(Exchange exchange)
        {
            Thread.Sleep(Delay);
            var body = exchange.ReadJson() as JObject;
            if (exchange.Method != "POST" || body == null)
            {
                Answer(exchange, 400, "Expected a POST of a JSON registration");
                return;
            }

            var cardNumber = (string)body["CardNumber"];
            var mobile = (string)body["CommunicationType"] == "Mobile";
            var address = (string)body[mobile ? "MobileNumber" : "EmailAddress"];
            lock (sync)
            {
                if (string.IsNullOrEmpty(cardNumber) || string.IsNullOrEmpty((string)body["CardSecurityCode"]) || string.IsNullOrEmpty(address))
                {
                    Answer(exchange, 400, "Card number, security code and " + (mobile ? "mobile number" : "e-mail address") + " are required");
                }
                else if (invalid.Contains(cardNumber))
                {
                    Answer(exchange, 400, "This card is not valid for registration");
                }
                else if (registrations.ContainsKey(cardNumber))
                {
                    Answer(exchange, 409, "This card is already registered");
                }
                else
                {
                    registrations[cardNumber] = body;
                    Answer(exchange, 200, "Welcome " + body["FirstName"] + ", your confirmation was sent to " + address);
                }
            }
        }

        private static void Answer(Exchange exchange, int status, string message)
        {
            exchange.Respond(status, new JObject { ["Message"] = message }.ToString(Newtonsoft.Json.Formatting.None));
        }
    }
}
