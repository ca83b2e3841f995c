// Stand-in for Heartland's Portico gateway as CreditHandler.Heartland calls it: SOAP 1.2, one
// operation DoTransaction, body PosRequest/Ver1.0/{Header, Transaction/<kind>} in namespace
// http://Hps.Exchange.PosGateway, answered PosResponse/Ver1.0/{Header{GatewayRspCode,
// GatewayRspMsg, GatewayTxnId, BatchId}, Transaction/<kind>}. Point the kiosk's
// CreditHandler.Heartland.Uri at http://127.0.0.1:<port>/portico/. It holds the credentials it
// accepts (LicenseId, SiteId, DeviceId, UserName and Password of the request's Header), card
// accounts (the card's TrackData text with its balance), the transactions it approved with the
// Header/ClientTxnId their request carried, and the open batch:
//   CreditSale        approved (RspCode "00", Amt taken from the balance, the sale joins the open
//                     batch) when the card is held and its balance covers Amt, else "05" declined
//   CreditAuth        the same, but the authorization waits for CreditAddToBatch
//   CreditAddToBatch  puts the held authorization GatewayTxnId into the open batch -> its BatchId
//   CreditReversal    gives a held transaction's amount back to its card -> "00"; the kiosk names
//                     the transaction by the ClientTxnId its request carried, in Block1/ClientTxnId
//   BatchClose        closes the open batch -> {BatchId, BatchSeqNbr, TotalAmt}, after which its
//                     transactions can no longer be reversed; GatewayRspCode 5 when it is empty
//   TestCredentials   GatewayRspCode 0 (the credentials are held)
// Every answer's Header has a new GatewayTxnId; credentials it does not hold get GatewayRspCode -2
// "Authentication Error", and a transaction it does not hold (or already reversed) gets
// GatewayRspCode 3 with GatewayRspMsg.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace KioskServers
{
    public class PorticoApi : iRequestHandler
    {
        public const string Prefix = "/portico/";
        public static readonly XNamespace Ns = "http://Hps.Exchange.PosGateway";

        private class Held
        {
            public string Track;
            public long ClientTxnId;
            public decimal Amount;
            public bool Batched;
            public bool Reversed;
        }

        private readonly object sync = new object();
        private readonly Dictionary<long, Held> held = new Dictionary<long, Held>();
        private readonly HashSet<string> credentials = new HashSet<string>();
        private long lastTxnId = 1000;
        private int batchId = 1;

        /// <summary>
        /// The cards' balances by their track data, as the kiosk sends it in TrackData.
        /// </summary>
        public Balances Cards { get; } = new Balances();

        /// <summary>
        /// Accepts requests whose Header carries these credentials.
        /// </summary>
        public void SetCredentials(int licenseId, int siteId, int deviceId, string userName, string password)
        {
            lock (sync)
            {
                credentials.Add(string.Join("|", licenseId, siteId, deviceId, userName, password));
            }
        }

        /// <summary>
        /// The GatewayTxnIds in the open batch, oldest first.
        /// </summary>
        public List<long> OpenBatch
        {
            get { lock (sync) { return held.Where(x => x.Value.Batched).Select(x => x.Key).OrderBy(x => x).ToList(); } }
        }

        public void Handle(Exchange exchange)
        {
            var request = Soap.ReadBody(exchange);
            var transaction = request?.Element(Ns + "Ver1.0")?.Element(Ns + "Transaction")?.Elements().FirstOrDefault();
            var sent = request?.Element(Ns + "Ver1.0")?.Element(Ns + "Header");
            if (request == null)
            {
                return;
            }
            if (request.Name != Ns + "PosRequest" || transaction == null)
            {
                Soap.Fault(exchange, "expected PosRequest/Ver1.0/Transaction in " + Ns);
                return;
            }

            var kind = transaction.Name.LocalName;
            var header = new XElement(Ns + "Header");
            XElement answer;
            lock (sync)
            {
                long txnId = ++lastTxnId;
                if (!credentials.Contains(string.Join("|", new[] { "LicenseId", "SiteId", "DeviceId", "UserName", "Password" }.Select(x => sent?.Element(Ns + x)?.Value))))
                {
                    answer = Error(header, kind, "Authentication Error", -2);
                }
                else switch (kind)
                {
                    case "CreditSale":
                    case "CreditAuth":
                        answer = Authorize(transaction, txnId, (long?)sent.Element(Ns + "ClientTxnId") ?? 0, kind == "CreditSale");
                        break;
                    case "CreditAddToBatch":
                        answer = AddToBatch(header, (long?)transaction.Element(Ns + "GatewayTxnId") ?? 0);
                        break;
                    case "CreditReversal":
                        answer = Reverse(header, (long?)transaction.Element(Ns + "Block1")?.Element(Ns + "ClientTxnId") ?? 0);
                        break;
                    case "BatchClose":
                        answer = CloseBatch(header);
                        break;
                    case "TestCredentials":
                        answer = new XElement(Ns + kind);
                        break;
                    default:
                        Soap.Fault(exchange, "unknown transaction " + kind);
                        return;
                }
                if (header.Element(Ns + "GatewayRspCode") == null)
                {
                    header.Add(new XElement(Ns + "GatewayRspCode", 0), new XElement(Ns + "GatewayRspMsg", "Success"));
                }
                header.Add(new XElement(Ns + "GatewayTxnId", txnId), new XElement(Ns + "BatchId", batchId));
            }

            Soap.Respond(exchange, new XElement(Ns + "PosResponse",
                new XElement(Ns + "Ver1.0", header, new XElement(Ns + "Transaction", answer))));
        }

        private XElement Authorize(XElement transaction, long txnId, long clientTxnId, bool sale)
        {
            var block = transaction.Element(Ns + "Block1");
            var track = block?.Element(Ns + "CardData")?.Element(Ns + "TrackData")?.Value ?? string.Empty;
            var amount = decimal.Parse(block?.Element(Ns + "Amt")?.Value ?? "0", CultureInfo.InvariantCulture);

            var balance = Cards[track];
            bool approved = balance >= amount;
            if (approved)
            {
                Cards[track] = balance - amount;
                held[txnId] = new Held { Track = track, ClientTxnId = clientTxnId, Amount = amount, Batched = sale };
            }
            return Status(transaction.Name, approved ? "00" : "05", approved ? "APPROVAL" : "DECLINE", approved ? txnId.ToString().PadLeft(6, '0') : string.Empty);
        }

        private XElement AddToBatch(XElement header, long gatewayTxnId)
        {
            if (!held.TryGetValue(gatewayTxnId, out Held auth) || auth.Reversed)
            {
                return Error(header, "CreditAddToBatch", "Transaction " + gatewayTxnId + " not found");
            }
            auth.Batched = true;
            return new XElement(Ns + "CreditAddToBatch");
        }

        private XElement Reverse(XElement header, long clientTxnId)
        {
            var original = held.Values.FirstOrDefault(x => x.ClientTxnId == clientTxnId && !x.Reversed);
            if (original == null)
            {
                return Error(header, "CreditReversal", "Transaction " + clientTxnId + " not found");
            }
            original.Reversed = true;
            original.Batched = false;
            Cards[original.Track] += original.Amount;
            return Status(Ns + "CreditReversal", "00", "APPROVAL", string.Empty);
        }

        private XElement CloseBatch(XElement header)
        {
            var batched = held.Where(x => x.Value.Batched).ToList();
            if (batched.Count == 0)
            {
                header.Add(new XElement(Ns + "GatewayRspCode", 5), new XElement(Ns + "GatewayRspMsg", "No open batch"));
                return new XElement(Ns + "BatchClose");
            }
            var answer = new XElement(Ns + "BatchClose",
                new XElement(Ns + "BatchId", batchId),
                new XElement(Ns + "BatchSeqNbr", batchId),
                new XElement(Ns + "TotalAmt", batched.Sum(x => x.Value.Amount)));
            batched.ForEach(x => held.Remove(x.Key));
            batchId++;
            return answer;
        }

        private static XElement Error(XElement header, string kind, string message, int code = 3)
        {
            header.Add(new XElement(Ns + "GatewayRspCode", code), new XElement(Ns + "GatewayRspMsg", message));
            return new XElement(Ns + kind);
        }

        private static XElement Status(XName kind, string code, string text, string authCode)
        {
            return new XElement(kind,
                new XElement(Ns + "RspCode", code),
                new XElement(Ns + "RspText", text),
                new XElement(Ns + "AuthCode", authCode));
        }
    }
}
