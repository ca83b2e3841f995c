/*
 * Each public method hands its arguments, in signature order, to Call, which pairs them by
 * position with the operation's names in Parameters, writes one element per pair inside the SOAP
 * Body, and posts it through SoapHttpClient. On the way back Call steps into the
 * {operation}Response wrapper and deserializes the return element into the answer type with a
 * serializer cached per type. Parameters and the method signatures must therefore stay in step:
 * adding an argument means adding its name at the same position.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Xml.Serialization;

namespace CreditHandler.EPortConnectService
{
    /// <summary>
    /// The ePort Connect operations USAT.cs calls, over SOAP 1.2 (see SoapHttpClient), action = the
    /// operation's name. Request Body: element {operation} in Namespace holding one element per
    /// argument, named as in Parameters, in that order, in Namespace, with the value as text
    /// (numbers invariant, null as empty). Answer Body: element {operation}Response in Namespace
    /// holding element "return" whose child elements are the answer type's fields (EC2Types.cs).
    /// The user name and password travel as the username/password arguments (ClientCredentials
    /// are kept but not sent).
    /// </summary>
    public class ec2PortTypeClient : SoapHttpClient
    {
        /// <summary>
        /// Shared by the request elements, the answer wrapper check and the XmlType of every answer
        /// class, so one change moves all three.
        /// </summary>
        public const string Namespace = "urn:ec2.eportconnect.usatech.com";
        /// <summary>
        /// Appended to the operation name: chargePlain is answered in chargePlainResponse.
        /// </summary>
        public const string ResponseSuffix = "Response";
        public const string ReturnElement = "return";

        /// <summary>
        /// Call walks names by index and reads values[i] for each, so a list longer than the
        /// arguments throws IndexOutOfRangeException, a shorter one leaves trailing arguments
        /// unsent, and an operation missing here throws KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<string, string[]> Parameters = new Dictionary<string, string[]>
        {
            ["processUpdates"] = new[] { "username", "password", "serialNumber", "updateStatus", "protocolVersion", "appType", "appVersion", "attributes" },
            ["getCardInfoEncrypted"] = new[] { "username", "password", "serialNumber", "cardReaderType", "decryptedCardDataLen", "encryptedCardDataHex", "ksnHex", "entryType", "attributes" },
            ["getCardInfoPlain"] = new[] { "username", "password", "serialNumber", "cardData", "entryType", "attributes" },
            ["chargeEncrypted"] = new[] { "username", "password", "serialNumber", "tranId", "amount", "cardReaderType", "decryptedCardDataLen", "encryptedCardDataHex", "ksnHex", "entryType", "tranResult", "tranDetails", "attributes" },
            ["chargePlain"] = new[] { "username", "password", "serialNumber", "tranId", "amount", "cardData", "entryType", "tranResult", "tranDetails", "attributes" },
            ["replenishEncrypted"] = new[] { "username", "password", "serialNumber", "tranId", "amount", "cardReaderType", "decryptedCardDataLen", "encryptedCardDataHex", "ksnHex", "entryType", "replenishCardId", "replenishConsumerId", "attributes" },
            ["replenishCash"] = new[] { "username", "password", "serialNumber", "tranId", "amount", "replenishCardId", "replenishConsumerId", "attributes" },
            ["tokenizeEncrypted"] = new[] { "username", "password", "serialNumber", "tranId", "cardReaderType", "decryptedCardDataLen", "encryptedCardDataHex", "ksnHex", "billingPostalCode", "billingAddress", "attributes" },
            ["untokenize"] = new[] { "username", "password", "serialNumber", "cardId", "tokenHex", "attributes" },
            ["batch"] = new[] { "username", "password", "serialNumber", "tranId", "amount", "tranResult", "tranDetails", "attributes" }
        };

        /// <summary>
        /// One serializer per answer type, built on first use; an XmlSerializer built with a custom
        /// root attribute is not cached by the framework, so building it per call would generate
        /// its code again each time. Under a race GetOrAdd may run the factory twice but keeps one.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, XmlSerializer> returnSerializers = new ConcurrentDictionary<Type, XmlSerializer>();

        public ClientCredentials ClientCredentials { get; } = new ClientCredentials();

        public ec2PortTypeClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public EC2ProcessUpdatesResponse processUpdates(string username, string password, string serialNumber, int updateStatus, int protocolVersion, string appType, string appVersion, string attributes)
        {
            // updateStatus and protocolVersion go out as invariant digit strings, e.g. 3 becomes
            // "3".
            return Call<EC2ProcessUpdatesResponse>("processUpdates", username, password, serialNumber, updateStatus, protocolVersion, appType, appVersion, attributes);
        }

        public EC2CardInfo getCardInfoEncrypted(string username, string password, string serialNumber, int cardReaderType, int decryptedCardDataLen, string encryptedCardDataHex, string ksnHex, string entryType, string attributes)
        {
            return Call<EC2CardInfo>("getCardInfoEncrypted", username, password, serialNumber, cardReaderType, decryptedCardDataLen, encryptedCardDataHex, ksnHex, entryType, attributes);
        }

        public EC2CardInfo getCardInfoPlain(string username, string password, string serialNumber, string cardData, string entryType, string attributes)
        {
            return Call<EC2CardInfo>("getCardInfoPlain", username, password, serialNumber, cardData, entryType, attributes);
        }

        /// <summary>
        /// The encrypted and plain variants send the same fields except the card: cardReaderType,
        /// decryptedCardDataLen, encryptedCardDataHex and ksnHex in place of cardData.
        /// </summary>
        public EC2AuthResponse chargeEncrypted(string username, string password, string serialNumber, long tranId, long amount, int cardReaderType, int decryptedCardDataLen, string encryptedCardDataHex, string ksnHex, string entryType, string tranResult, string tranDetails, string attributes)
        {
            return Call<EC2AuthResponse>("chargeEncrypted", username, password, serialNumber, tranId, amount, cardReaderType, decryptedCardDataLen, encryptedCardDataHex, ksnHex, entryType, tranResult, tranDetails, attributes);
        }

        public EC2AuthResponse chargePlain(string username, string password, string serialNumber, long tranId, long amount, string cardData, string entryType, string tranResult, string tranDetails, string attributes)
        {
            return Call<EC2AuthResponse>("chargePlain", username, password, serialNumber, tranId, amount, cardData, entryType, tranResult, tranDetails, attributes);
        }

        public EC2ReplenishResponse replenishEncrypted(string username, string password, string serialNumber, long tranId, long amount, int cardReaderType, int decryptedCardDataLen, string encryptedCardDataHex, string ksnHex, string entryType, int replenishCardId, int replenishConsumerId, string attributes)
        {
            return Call<EC2ReplenishResponse>("replenishEncrypted", username, password, serialNumber, tranId, amount, cardReaderType, decryptedCardDataLen, encryptedCardDataHex, ksnHex, entryType, replenishCardId, replenishConsumerId, attributes);
        }

        public EC2ReplenishResponse replenishCash(string username, string password, string serialNumber, long tranId, long amount, int replenishCardId, int replenishConsumerId, string attributes)
        {
            return Call<EC2ReplenishResponse>("replenishCash", username, password, serialNumber, tranId, amount, replenishCardId, replenishConsumerId, attributes);
        }

        public EC2TokenResponse tokenizeEncrypted(string username, string password, string serialNumber, long tranId, int cardReaderType, int decryptedCardDataLen, string encryptedCardDataHex, string ksnHex, string billingPostalCode, string billingAddress, string attributes)
        {
            return Call<EC2TokenResponse>("tokenizeEncrypted", username, password, serialNumber, tranId, cardReaderType, decryptedCardDataLen, encryptedCardDataHex, ksnHex, billingPostalCode, billingAddress, attributes);
        }

        public EC2Response untokenize(string username, string password, string serialNumber, int cardId, string tokenHex, string attributes)
        {
            return Call<EC2Response>("untokenize", username, password, serialNumber, cardId, tokenHex, attributes);
        }

        /// <summary>
        /// batch sends no card data, only the transaction id, amount and result fields.
        /// </summary>
        public EC2Response batch(string username, string password, string serialNumber, long tranId, long amount, string tranResult, string tranDetails, string attributes)
        {
            return Call<EC2Response>("batch", username, password, serialNumber, tranId, amount, tranResult, tranDetails, attributes);
        }

        /// <summary>
        /// values is a params array filled by the typed methods above in their signature order;
        /// Call is private, so those methods are its only callers.
        /// </summary>
        private T Call<T>(string operation, params object[] values)
        {
            var serializer = returnSerializers.GetOrAdd(typeof(T), type => new XmlSerializer(type, new XmlRootAttribute(ReturnElement) { Namespace = Namespace }));
            var names = Parameters[operation];

            return Post(operation,
                writer =>
                {
                    // The writer is already inside soap:Body, so this element is the Body's first
                    // child.
                    writer.WriteStartElement(operation, Namespace);
                    for (int i = 0; i < names.Length; i++)
                    {
                        // Convert.ToString with the invariant culture writes numbers without
                        // grouping and null as an empty string, so a null attributes argument
                        // still sends an attributes element, just with no text.
                        writer.WriteElementString(names[i], Namespace, Convert.ToString(values[i], CultureInfo.InvariantCulture));
                    }
                    writer.WriteEndElement();
                },
                reader =>
                {
                    // Checks the wrapper's name and namespace and steps past its start tag; any
                    // other first Body element throws XmlException.
                    reader.ReadStartElement(operation + ResponseSuffix, Namespace);
                    // Skips whitespace so the reader sits on the return element the serializer's
                    // root expects.
                    reader.MoveToContent();
                    // XmlSerializer skips child elements the answer type lacks and leaves fields
                    // it does not find at their defaults, so a missing returnCode reads as 0 and a
                    // missing string as null.
                    return (T)serializer.Deserialize(reader);
                });
        }
    }
}
