// Stand-in for Heartland's stored-value REST service ("TalveNo") as CreditHandler.Heartland calls
// it: point the kiosk's CreditHandler.Heartland.TalveNoUri at http://127.0.0.1:<port>/talveno/
// and CreditHandler.Heartland.TalveNoToken at Token (sent raw in the Authorization header). JSON
// in snake_case. It holds accounts (a card number and its aliases, e.g. barcodes, with a balance,
// points and whether it is active), promotion codes with their credit, and the transactions it
// made:
//   GET  migrate/account/{card}   -> {account_Id, active, aliases, available_balance,
//                                     current_balance, points_balance}
//   POST migrate/purchase {card_number, external_reference_id, device_serial_number, items[{price,
//        tax, deposit, quantity, ...}]} takes the items' (price + tax + deposit) x quantity
//        -> {transaction_id, account_id, new_available_balance, new_points_balance};
//        402 "Insufficient Funds" when the balance does not cover it
//   POST migrate/load {card_number, external_reference_id, amount, load_type, ...} adds amount
//        -> as purchase
//   POST migrate/redeem/promotion {promo_code, card | oan} adds the code's credit
//        -> {redeemed_code, redeemed_credit, new_balance, transaction_id}
//   POST migrate/reversal {external_reference_id, original_external_reference_id, ...} undoes a
//        purchase or load, named by its external reference id or by the transaction_id it was
//        answered (the kiosk sends the latter) -> {transaction_id, net_transaction_amount,
//        new_available_balance}
// A repeated external_reference_id is answered as the first time, without taking or adding again.
// Errors are non-2xx with {code, message}: 401 wrong token (or none held), 404 unknown account,
// promotion or transaction, 400 malformed body, 409 already reversed.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace KioskServers
{
    public class TalveNoApi : iRequestHandler
    {
        public const string Prefix = "/talveno/";

        private class Account
        {
            public string Id;
            public string CardNumber;
            public string[] Aliases;
            public decimal Balance;
            public int Points;
            public bool Active;
        }

        private class Done
        {
            public Account Account;
            public decimal Amount;
            public bool Reversed;
            public JObject Answer;
        }

        private readonly object sync = new object();
        private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        private readonly Dictionary<string, decimal> promotions = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Done> done = new Dictionary<string, Done>();
        private long lastTransactionId = 5000;

        /// <summary>
        /// The one token accepted; while null every request is refused.
        /// </summary>
        public string Token { get; set; }

        /// <summary>
        /// Holds an account for the card number (and its aliases) with this balance and points.
        /// </summary>
        public void SetAccount(string cardNumber, decimal balance, int points = 0, bool active = true, params string[] aliases)
        {
            var account = new Account { Id = "A" + cardNumber, CardNumber = cardNumber, Aliases = aliases, Balance = balance, Points = points, Active = active };
            lock (sync)
            {
                foreach (var key in aliases.Concat(new[] { cardNumber }))
                {
                    accounts[key] = account;
                }
            }
        }

        /// <summary>
        /// The balance of the account a card number or alias names, or null when none is held.
        /// </summary>
        public decimal? Balance(string cardNumber)
        {
            lock (sync)
            {
                return accounts.TryGetValue(cardNumber, out Account account) ? account.Balance : (decimal?)null;
            }
        }

        public void SetPromotion(string code, decimal credit)
        {
            lock (sync)
            {
                promotions[code] = credit;
            }
        }

        public void Handle(Exchange exchange)
        {
            if (Token == null || exchange.Header("Authorization") != Token)
            {
                Error(exchange, 401, "unauthorized", "Invalid token");
                return;
            }

            var path = string.Join("/", exchange.Segments);
            if (exchange.Method == "GET" && exchange.Segments.Length == 3 && path.StartsWith("migrate/account/"))
            {
                AccountDetails(exchange, exchange.Segments[2]);
                return;
            }

            if (exchange.Method != "POST" || !new[] { "migrate/purchase", "migrate/load", "migrate/redeem/promotion", "migrate/reversal" }.Contains(path))
            {
                Error(exchange, 404, "not_found", "No " + exchange.Method + " " + exchange.Path);
                return;
            }
            var body = exchange.ReadJson() as JObject;
            if (body == null)
            {
                Error(exchange, 400, "bad_request", "Expected a JSON object");
                return;
            }

            lock (sync)
            {
                var reference = (string)body["external_reference_id"];
                if (reference != null && done.TryGetValue(reference, out Done again))
                {
                    exchange.RespondJson(again.Answer);
                    return;
                }

                switch (path)
                {
                    case "migrate/purchase":
                        var items = body["items"] as JArray ?? new JArray();
                        var total = items.Sum(x => (((decimal?)x["price"] ?? 0) + ((decimal?)x["tax"] ?? 0) + ((decimal?)x["deposit"] ?? 0)) * ((int?)x["quantity"] ?? 1));
                        Move(exchange, (string)body["card_number"], reference, -total);
                        break;
                    case "migrate/load":
                        Move(exchange, (string)body["card_number"], reference, (decimal?)body["amount"] ?? 0);
                        break;
                    case "migrate/redeem/promotion":
                        Redeem(exchange, (string)body["promo_code"], (string)body["card"] ?? (string)body["oan"]);
                        break;
                    default:
                        Reverse(exchange, reference, (string)body["original_external_reference_id"]);
                        break;
                }
            }
        }

        private void AccountDetails(Exchange exchange, string cardNumber)
        {
            JObject answer = null;
            lock (sync)
            {
                if (accounts.TryGetValue(cardNumber, out Account account))
                {
                    answer = new JObject
                    {
                        ["account_Id"] = account.Id,
                        ["active"] = account.Active,
                        ["aliases"] = new JArray(account.Aliases),
                        ["available_balance"] = account.Balance,
                        ["current_balance"] = account.Balance,
                        ["points_balance"] = account.Points
                    };
                }
            }
            if (answer == null)
            {
                Error(exchange, 404, "account_not_found", "No account for " + cardNumber);
            }
            else
            {
                exchange.RespondJson(answer);
            }
        }

        /// <summary>
        /// A purchase (amount below 0) or load; answered and remembered under its reference.
        /// </summary>
        private void Move(Exchange exchange, string cardNumber, string reference, decimal amount)
        {
            if (cardNumber == null || !accounts.TryGetValue(cardNumber, out Account account))
            {
                Error(exchange, 404, "account_not_found", "No account for " + cardNumber);
                return;
            }
            if (account.Balance + amount < 0)
            {
                Error(exchange, 402, "insufficient_funds", "Insufficient Funds");
                return;
            }
            account.Balance += amount;
            var answer = new JObject
            {
                ["transaction_id"] = ++lastTransactionId,
                ["account_id"] = account.Id,
                ["new_available_balance"] = account.Balance,
                ["new_points_balance"] = account.Points
            };
            Remember(reference, account, amount, answer);
            exchange.RespondJson(answer);
        }

        private void Redeem(Exchange exchange, string code, string cardNumber)
        {
            if (code == null || !promotions.TryGetValue(code, out decimal credit))
            {
                Error(exchange, 404, "promotion_not_found", "Unknown promotion code " + code);
                return;
            }
            if (cardNumber == null || !accounts.TryGetValue(cardNumber, out Account account))
            {
                Error(exchange, 404, "account_not_found", "No account for " + cardNumber);
                return;
            }
            account.Balance += credit;
            var answer = new JObject
            {
                ["redeemed_code"] = code,
                ["redeemed_credit"] = credit,
                ["new_balance"] = account.Balance,
                ["transaction_id"] = ++lastTransactionId
            };
            Remember(null, account, credit, answer);
            exchange.RespondJson(answer);
        }

        private void Reverse(Exchange exchange, string reference, string original)
        {
            var found = done.Values.FirstOrDefault(x => (string)x.Answer["transaction_id"] == original) ?? (original != null && done.TryGetValue(original, out Done byReference) ? byReference : null);
            if (found == null)
            {
                Error(exchange, 404, "transaction_not_found", "No transaction " + original);
                return;
            }
            if (found.Reversed)
            {
                Error(exchange, 409, "already_reversed", "Transaction " + original + " is already reversed");
                return;
            }
            found.Reversed = true;
            found.Account.Balance -= found.Amount;
            var answer = new JObject
            {
                ["transaction_id"] = ++lastTransactionId,
                ["net_transaction_amount"] = -found.Amount,
                ["new_available_balance"] = found.Account.Balance
            };
            Remember(reference, found.Account, -found.Amount, answer);
            exchange.RespondJson(answer);
        }

        private void Remember(string reference, Account account, decimal amount, JObject answer)
        {
            done[reference ?? "#" + answer["transaction_id"]] = new Done { Account = account, Amount = amount, Answer = answer };
        }

        private static void Error(Exchange exchange, int status, string code, string message)
        {
            exchange.Respond(status, new JObject { ["code"] = code, ["message"] = message }.ToString(Newtonsoft.Json.Formatting.None));
        }
    }
}
