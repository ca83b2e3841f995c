// Stand-in for USAT's ePort Connect as CreditHandler.USAT calls it: SOAP 1.2, action = the
// operation's name, body <{op}> in namespace urn:ec2.eportconnect.usatech.com with one element per
// argument, answered <{op}Response><return> with the answer's fields. Point the kiosk's
// CreditHandler.USAT.CARDSWIPE_PROXIMITY.Uri and .ECOMMERCE.Uri at
// http://127.0.0.1:<port>/eport/. It holds terminals (serial number with user name and password),
// cards (their track data as the kiosk sends it, card id, consumer id, balance, token) and the
// transaction ids it has seen. Amounts on the wire are in cents. Return codes as the kiosk reads
// them: 0 failed, 1 approved, 2 success, 3 no such token, 4 authentication failure, 5 updates
// processed. Every call names a terminal: an unknown one, or another user name or password,
// answers 4 "Authentication failure".
//   processUpdates        5, with newPassword when one was set by RotatePassword (it takes over)
//   getCardInfoEncrypted  2 with cardId, consumerId, balanceAmount, attributes (the card by its
//   getCardInfoPlain      track data, or by cardData "cardId|tokenHex")
//   chargeEncrypted       1 with cardId and attributes "adjustedBalanceAmount=<cents>" when the
//   chargePlain           balance covers amount (it is taken); 0 "Insufficient funds. Please
//                         replenish your MORE card" when not; actionCode 1 with a newTranId when
//                         tranId was used before
//   replenishEncrypted    takes amount from the paying card (track data), adds it to card
//                         replenishCardId -> 1 with replenishBalanceAmount; tranId as for a charge
//   replenishCash         adds amount to card replenishCardId -> 1 with replenishBalanceAmount
//   tokenizeEncrypted     gives the card a new token -> 1 with tokenHex and cardId
//   untokenize            removes the card's token -> 1, or 3 when it holds no such token
//   batch                 2 for an approved charge's tranId not yet batched, else 0
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace KioskServers
{
    public class EPortApi : iRequestHandler
    {
        public const string Prefix = "/eport/";
        public static readonly XNamespace Ns = "urn:ec2.eportconnect.usatech.com";

        public const int FAILED = 0, APPROVED = 1, SUCCESS = 2, NO_SUCH_TOKEN = 3, AUTHENTICATION_FAILURE = 4, UPDATES_PROCESSED = 5;

        private class Terminal
        {
            public string Username;
            public string Password;
            public string NewPassword;
        }

        private class Card
        {
            public string Track;
            public long CardId;
            public long ConsumerId;
            public long Cents;
            public string Token;
        }

        private readonly object sync = new object();
        private readonly Dictionary<string, Terminal> terminals = new Dictionary<string, Terminal>();
        private readonly List<Card> cards = new List<Card>();
        private readonly HashSet<long> tranIds = new HashSet<long>();
        private readonly Dictionary<long, bool> charges = new Dictionary<long, bool>();
        private long lastTranId = 9000000000;

        public void SetTerminal(string serialNumber, string username, string password)
        {
            lock (sync)
            {
                terminals[serialNumber] = new Terminal { Username = username, Password = password };
            }
        }

        /// <summary>
        /// The terminal's next processUpdates hands out this password, which then replaces its own.
        /// </summary>
        public void RotatePassword(string serialNumber, string newPassword)
        {
            lock (sync)
            {
                terminals[serialNumber].NewPassword = newPassword;
            }
        }

        public string Password(string serialNumber)
        {
            lock (sync)
            {
                return terminals[serialNumber].Password;
            }
        }

        /// <summary>
        /// Holds a card: its track data as the kiosk sends it (encryptedCardDataHex), its ids and
        /// balance.
        /// </summary>
        public void SetCard(string track, long cardId, long consumerId, decimal balance)
        {
            lock (sync)
            {
                cards.RemoveAll(x => x.Track == track || x.CardId == cardId);
                cards.Add(new Card { Track = track, CardId = cardId, ConsumerId = consumerId, Cents = (long)(balance * 100) });
            }
        }

        /// <summary>
        /// The balance of card cardId, or null when it is not held.
        /// </summary>
        public decimal? Balance(long cardId)
        {
            lock (sync)
            {
                return cards.FirstOrDefault(x => x.CardId == cardId)?.Cents / 100m;
            }
        }

        public void Handle(Exchange exchange)
        {
            var request = Soap.ReadBody(exchange);
            if (request == null)
            {
                return;
            }
            if (request.Name.Namespace != Ns)
            {
                Soap.Fault(exchange, "expected an operation in " + Ns);
                return;
            }

            var operation = request.Name.LocalName;
            var answer = new XElement(Ns + "return");
            lock (sync)
            {
                var serialNumber = Arg(request, "serialNumber");
                if (!terminals.TryGetValue(serialNumber ?? string.Empty, out Terminal terminal) || terminal.Username != Arg(request, "username") || terminal.Password != Arg(request, "password"))
                {
                    Result(answer, AUTHENTICATION_FAILURE, "Authentication failure", serialNumber);
                }
                else
                {
                    switch (operation)
                    {
                        case "processUpdates":
                            Result(answer, UPDATES_PROCESSED, "Updates processed", serialNumber);
                            answer.Add(new XElement(Ns + "newPassword", terminal.NewPassword ?? string.Empty));
                            terminal.Password = terminal.NewPassword ?? terminal.Password;
                            terminal.NewPassword = null;
                            break;
                        case "getCardInfoEncrypted":
                        case "getCardInfoPlain":
                            CardInfo(answer, serialNumber, FindCard(request));
                            break;
                        case "chargeEncrypted":
                        case "chargePlain":
                            Charge(answer, serialNumber, request);
                            break;
                        case "replenishEncrypted":
                        case "replenishCash":
                            Replenish(answer, serialNumber, request, operation == "replenishEncrypted");
                            break;
                        case "tokenizeEncrypted":
                            Tokenize(answer, serialNumber, FindCard(request));
                            break;
                        case "untokenize":
                            var card = cards.FirstOrDefault(x => x.CardId.ToString() == Arg(request, "cardId") && x.Token != null && x.Token == Arg(request, "tokenHex"));
                            Result(answer, card == null ? NO_SUCH_TOKEN : APPROVED, card == null ? "No such token" : "Token removed", serialNumber);
                            if (card != null)
                            {
                                card.Token = null;
                            }
                            break;
                        case "batch":
                            long.TryParse(Arg(request, "tranId"), out long tranId);
                            bool batchable = charges.TryGetValue(tranId, out bool batched) && !batched;
                            Result(answer, batchable ? SUCCESS : FAILED, batchable ? "Batched" : "No charge " + tranId + " to batch", serialNumber);
                            if (batchable)
                            {
                                charges[tranId] = true;
                            }
                            break;
                        default:
                            Soap.Fault(exchange, "unknown operation " + operation);
                            return;
                    }
                }
            }
            Soap.Respond(exchange, new XElement(Ns + operation + "Response", answer));
        }

        private static string Arg(XElement request, string name)
        {
            return Soap.Text(request, Ns + name);
        }

        private static void Result(XElement answer, int code, string message, string serialNumber)
        {
            answer.Add(new XElement(Ns + "returnCode", code), new XElement(Ns + "returnMessage", message), new XElement(Ns + "serialNumber", serialNumber));
        }

        /// <summary>
        /// The card named by its track data (encryptedCardDataHex) or by cardData "cardId|tokenHex".
        /// </summary>
        private Card FindCard(XElement request)
        {
            var track = Arg(request, "encryptedCardDataHex");
            if (track != null)
            {
                return cards.FirstOrDefault(x => x.Track == track);
            }
            var parts = (Arg(request, "cardData") ?? string.Empty).Split('|');
            return parts.Length == 2 ? cards.FirstOrDefault(x => x.CardId.ToString() == parts[0] && x.Token != null && x.Token == parts[1]) : null;
        }

        private void CardInfo(XElement answer, string serialNumber, Card card)
        {
            if (card == null)
            {
                Result(answer, FAILED, "Card not found", serialNumber);
                return;
            }
            Result(answer, SUCCESS, "Success", serialNumber);
            answer.Add(new XElement(Ns + "cardId", card.CardId), new XElement(Ns + "consumerId", card.ConsumerId),
                new XElement(Ns + "balanceAmount", card.Cents), new XElement(Ns + "attributes", string.Empty));
        }

        /// <summary>
        /// False, with the answer asking for a resend under a new id, when tranId was seen before.
        /// </summary>
        private bool NewTranId(XElement answer, string serialNumber, long tranId)
        {
            if (tranIds.Add(tranId))
            {
                return true;
            }
            while (tranIds.Contains(++lastTranId))
            {
            }
            Result(answer, FAILED, "Transaction id " + tranId + " already used", serialNumber);
            answer.Add(new XElement(Ns + "actionCode", 1), new XElement(Ns + "newTranId", lastTranId));
            return false;
        }

        private void Charge(XElement answer, string serialNumber, XElement request)
        {
            long.TryParse(Arg(request, "tranId"), out long tranId);
            long.TryParse(Arg(request, "amount"), out long cents);
            if (!NewTranId(answer, serialNumber, tranId))
            {
                return;
            }
            var card = FindCard(request);
            if (card == null || card.Cents < cents)
            {
                Result(answer, FAILED, card == null ? "Card not found" : "Insufficient funds. Please replenish your MORE card", serialNumber);
                answer.Add(new XElement(Ns + "cardId", card?.CardId ?? 0));
                return;
            }
            card.Cents -= cents;
            charges[tranId] = false;
            Result(answer, APPROVED, "Approved", serialNumber);
            answer.Add(new XElement(Ns + "cardId", card.CardId), new XElement(Ns + "attributes", "adjustedBalanceAmount=" + card.Cents + "\n"));
        }

        private void Replenish(XElement answer, string serialNumber, XElement request, bool byCard)
        {
            long.TryParse(Arg(request, "tranId"), out long tranId);
            long.TryParse(Arg(request, "amount"), out long cents);
            if (!NewTranId(answer, serialNumber, tranId))
            {
                return;
            }
            var card = cards.FirstOrDefault(x => x.CardId.ToString() == Arg(request, "replenishCardId") && x.ConsumerId.ToString() == Arg(request, "replenishConsumerId"));
            var paying = byCard ? FindCard(request) : null;
            string failure = card == null ? "Card to replenish not found" : byCard && paying == null ? "Paying card not found" : byCard && paying.Cents < cents ? "Paying card declined" : null;
            if (failure != null)
            {
                Result(answer, FAILED, failure, serialNumber);
                return;
            }
            if (paying != null)
            {
                paying.Cents -= cents;
            }
            card.Cents += cents;
            Result(answer, APPROVED, "Approved", serialNumber);
            answer.Add(new XElement(Ns + "cardId", card.CardId), new XElement(Ns + "replenishBalanceAmount", card.Cents));
        }

        private void Tokenize(XElement answer, string serialNumber, Card card)
        {
            if (card == null)
            {
                Result(answer, FAILED, "Card not found", serialNumber);
                return;
            }
            card.Token = Guid.NewGuid().ToString("N").ToUpperInvariant();
            Result(answer, APPROVED, "Approved", serialNumber);
            answer.Add(new XElement(Ns + "tokenHex", card.Token), new XElement(Ns + "cardId", card.CardId));
        }
    }
}
