// Stand-in for Nayax Lynx (REST, JSON) as CreditHandler.Nayax calls it: point the kiosk's
// CreditHandler.NayaxLynx.Url at http://127.0.0.1:<port>/lynx/ and its NayaxLynx.Username and
// .Password at Username and Password. It holds that one user, the tokens it issued with their
// expiry, and cards by number with their credit:
//   POST token/auth {Usr, Pwd, ExpirationUTC, TokenId}       -> {Token, ExpirationUTC, TokenId}
//                                                               (401 for another user)
//   GET  cards/{n}/credit                                    -> {"value": credit}
//   POST cards/{n}/credit/add?CardCredit=&CreditChangeRemarks= adds CardCredit -> {"value": credit}
// The card calls need "Authorization: Bearer <an unexpired token it issued>" (else 401); an
// unknown card gets 404 and a bad CardCredit 400, each with {code, message}.
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace KioskServers
{
    public class LynxApi : iRequestHandler
    {
        public const string Prefix = "/lynx/";

        private readonly object sync = new object();
        private readonly Dictionary<string, DateTime> tokens = new Dictionary<string, DateTime>();

        public string Username { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// The cards' credit by card number.
        /// </summary>
        public Balances Cards { get; } = new Balances();

        public void Handle(Exchange exchange)
        {
            var segments = exchange.Segments;
            if (exchange.Method == "POST" && string.Join("/", segments) == "token/auth")
            {
                Authenticate(exchange);
                return;
            }
            bool balance = segments.Length == 3 && exchange.Method == "GET";
            bool add = segments.Length == 4 && segments[3] == "add" && exchange.Method == "POST";
            if ((!balance && !add) || segments[0] != "cards" || segments[2] != "credit")
            {
                Error(exchange, 404, "NotFound", "No " + exchange.Method + " " + exchange.Path);
                return;
            }

            var authorization = exchange.Header("Authorization") ?? string.Empty;
            lock (sync)
            {
                if (!authorization.StartsWith("Bearer ") || !tokens.TryGetValue(authorization.Substring(7), out DateTime expires) || expires < DateTime.UtcNow)
                {
                    Error(exchange, 401, "Unauthorized", "Missing, unknown or expired token");
                    return;
                }
                var credit = Cards[segments[1]];
                if (credit == null)
                {
                    Error(exchange, 404, "CardNotFound", "No card " + segments[1]);
                    return;
                }
                if (add)
                {
                    if (!decimal.TryParse(exchange.Request.QueryString["CardCredit"], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal added) || added <= 0)
                    {
                        Error(exchange, 400, "BadRequest", "CardCredit must be a positive amount");
                        return;
                    }
                    Cards[segments[1]] = credit += added;
                }
                exchange.RespondJson(new JObject { ["value"] = credit });
            }
        }

        private void Authenticate(Exchange exchange)
        {
            var request = exchange.ReadJson() as JObject;
            if (request == null || (string)request["Usr"] != Username || (string)request["Pwd"] != Password)
            {
                Error(exchange, 401, "Unauthorized", "Wrong user name or password");
                return;
            }
            DateTime expires;
            if (!DateTime.TryParse((string)request["ExpirationUTC"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out expires))
            {
                expires = DateTime.UtcNow.AddHours(1);
            }
            var token = Guid.NewGuid().ToString("N");
            lock (sync)
            {
                tokens[token] = expires;
            }
            exchange.RespondJson(new JObject
            {
                ["Token"] = token,
                ["ExpirationUTC"] = expires.ToString("u"),
                ["TokenId"] = request["TokenId"]
            });
        }

        private static void Error(Exchange exchange, int status, string code, string message)
        {
            exchange.Respond(status, new JObject { ["code"] = code, ["message"] = message }.ToString(Newtonsoft.Json.Formatting.None));
        }
    }
}
