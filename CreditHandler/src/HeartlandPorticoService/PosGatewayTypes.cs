/*
 * Maps Portico's request and response XML onto classes for XmlSerializer. Each transaction, asked
 * or answered, is a choice element: Item holds the object and ItemElementName names the element,
 * the pair standing for one of seven kinds. Card requests nest their fields in a Block1 element,
 * card data as track text with optional encryption data; the answer pairs a header of gateway
 * codes and ids with the transaction's own element.
 */
using System.Xml.Serialization;

namespace CreditHandler.HeartlandPorticoService
{
    // The Portico request and response types Heartland.cs uses, with only the members it sets or
    // reads; all elements are in the namespace PosGatewayInterfaceClient.Namespace.

    /// <summary>
    /// Exactly one transaction: Item is the request of the kind ItemElementName names, or the
    /// string "BatchClose" / "TestCredentials" for those two.
    /// </summary>
    [XmlType(AnonymousType = true, Namespace = PosGatewayInterfaceClient.Namespace)]
    public class PosRequestVer10Transaction
    {
        /// <summary>
        /// Two choices share the string type, so the element name cannot come from Item's type;
        /// XmlChoiceIdentifier makes the serializer write the name held in ItemElementName. Set
        /// both together, e.g. a PosCreditSaleReqType with CreditSale writes a CreditSale element;
        /// an Item whose type does not fit the named choice makes serialization throw.
        /// </summary>
        [XmlElement("BatchClose", typeof(string))]
        [XmlElement("CreditAccountVerify", typeof(PosCreditAccountVerifyReqType))]
        [XmlElement("CreditAddToBatch", typeof(PosCreditAddToBatchReqType))]
        [XmlElement("CreditAuth", typeof(PosCreditAuthReqType))]
        [XmlElement("CreditReversal", typeof(PosCreditReversalReqType))]
        [XmlElement("CreditSale", typeof(PosCreditSaleReqType))]
        [XmlElement("TestCredentials", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public object Item { get; set; }

        /// <summary>
        /// Kept out of the XML itself; the serializer reads it only to choose Item's element name.
        /// </summary>
        [XmlIgnore]
        public ItemChoiceType1 ItemElementName { get; set; }
    }

    /// <summary>
    /// The transaction element names, in requests and responses.
    /// </summary>
    [XmlType(Namespace = PosGatewayInterfaceClient.Namespace, IncludeInSchema = false)]
    public enum ItemChoiceType1
    {
        /// <summary>
        /// Member names must equal the XmlElement names on the Item properties, as the serializer
        /// matches them by name.
        /// </summary>
        BatchClose,
        CreditAccountVerify,
        CreditAddToBatch,
        CreditAuth,
        CreditReversal,
        CreditSale,
        TestCredentials
    }

    [XmlType(Namespace = PosGatewayInterfaceClient.Namespace)]
    public class PosCreditSaleReqType
    {
        /// <summary>
        /// Written as a Block1 element; when null the serializer leaves it out.
        /// </summary>
        public CreditSaleReqBlock1Type Block1 { get; set; }
    }

    [XmlType(Namespace = PosGatewayInterfaceClient.Namespace)]
    public class CreditSaleReqBlock1Type
    {
        public CardDataType CardData { get; set; }
        /// <summary>
        /// XmlSerializer writes decimals culture-free, e.g. 12.50m as "12.50".
        /// </summary>
        public decimal Amt { get; set; }
    }

    [XmlType(Namespace = PosGatewayInterfaceClient.Namespace)]
    public class PosCreditAuthReqType
    {
        public CreditAuthReqBlock1Type Block1 { get; set; }
    }

    [XmlType(Namespace = PosGatewayInterfaceClient.Namespace)]
    public class CreditAuthReqBlock1Type
    {
        public CardDataType CardData { get; set; }
        public decimal Amt { get; set; }
    }

    [XmlType(Namespace = PosGatewayInterfaceClient.Namespace)]
    public class PosCreditAccountVerifyReqType
    {
        public CreditAccountVerifyBlock1Type Block1 { get; set; }
    }

    [XmlType(Namespace = PosGatewayInterfaceClient.Namespace)]
    public class CreditAccountVerifyBlock1Type
    {
        public CardDataType CardData { get; set; }
    }

    [XmlType(Namespace = PosGatewayInterfaceClient.Namespace)]
    public class PosCreditAddToBatchReqType
    {
        /// <summary>
        /// The only field of this request; its type matches the header's GatewayTxnId.
        /// </summary>
        public long GatewayTxnId { get; set; }
    }

    [XmlType(Namespace = PosGatewayInterfaceClient.Namespace)]
    public class PosCreditReversalReqType
    {
        public CreditReversalReqBlock1Type Block1 { get; set; }
    }

    [XmlType(Namespace = PosGatewayInterfaceClient.Namespace)]
    public class CreditReversalReqBlock1Type
    {
        /// <summary>
        /// Sent only while ClientTxnIdSpecified is true: XmlSerializer omits a member whose
        /// {name}Specified property is false, so setting ClientTxnId alone sends nothing.
        /// </summary>
        public long ClientTxnId { get; set; }

        [XmlIgnore]
        public bool ClientTxnIdSpecified { get; set; }

        /// <summary>
        /// No Specified partner, so Amt is always written, 0 included.
        /// </summary>
        public decimal Amt { get; set; }
    }

    /// <summary>
    /// Item is the card's track data (CardDataTypeTrackData), sent as element TrackData.
    /// </summary>
    [XmlType(Namespace = PosGatewayInterfaceClient.Namespace)]
    public class CardDataType
    {
        /// <summary>
        /// Only CardDataTypeTrackData maps to an element; an Item of another type makes
        /// serialization throw, and a null Item writes no TrackData.
        /// </summary>
        [XmlElement("TrackData", typeof(CardDataTypeTrackData))]
        public object Item { get; set; }

        /// <summary>
        /// Left out of the XML when null.
        /// </summary>
        public EncryptionDataType EncryptionData { get; set; }
    }

    /// <summary>
    /// The track as element text, how it was read as attribute "method".
    /// </summary>
    [XmlType(AnonymousType = true, Namespace = PosGatewayInterfaceClient.Namespace)]
    public class CardDataTypeTrackData
    {
        [XmlAttribute]
        public CardDataTypeTrackDataMethod method { get; set; }

        /// <summary>
        /// Same Specified pattern: false leaves the method attribute off.
        /// </summary>
        [XmlIgnore]
        public bool methodSpecified { get; set; }

        [XmlText]
        public string Value { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = PosGatewayInterfaceClient.Namespace)]
    public enum CardDataTypeTrackDataMethod
    {
        EMV,
        NFC
    }

    [XmlType(Namespace = PosGatewayInterfaceClient.Namespace)]
    public class EncryptionDataType
    {
        public string Version { get; set; }
        public string EncryptedTrackNumber { get; set; }
        public string KTB { get; set; }
        public string KSN { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = PosGatewayInterfaceClient.Namespace)]
    public class PosResponse
    {
        /// <summary>
        /// Maps the dotted element name Ver1.0, which a C# property cannot carry.
        /// </summary>
        [XmlElement("Ver1.0")]
        public PosResponseVer10 Ver10 { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = PosGatewayInterfaceClient.Namespace)]
    public class PosResponseVer10
    {
        public PosResponseVer10Header Header { get; set; }
        public PosResponseVer10Transaction Transaction { get; set; }
    }

    /// <summary>
    /// GatewayRspCode 0 means the gateway took the request; anything else is an error told in
    /// GatewayRspMsg.
    /// </summary>
    [XmlType(AnonymousType = true, Namespace = PosGatewayInterfaceClient.Namespace)]
    public class PosResponseVer10Header
    {
        /// <summary>
        /// An answer without this element also reads as 0, since int defaults to 0.
        /// </summary>
        public int GatewayRspCode { get; set; }
        public string GatewayRspMsg { get; set; }
        public long GatewayTxnId { get; set; }
        public int BatchId { get; set; }
    }

    /// <summary>
    /// The answer for the transaction's kind: AuthRspStatusType for the card requests,
    /// PosBatchCloseRspType for BatchClose, an empty string for CreditAddToBatch and
    /// TestCredentials.
    /// </summary>
    [XmlType(AnonymousType = true, Namespace = PosGatewayInterfaceClient.Namespace)]
    public class PosResponseVer10Transaction
    {
        /// <summary>
        /// On reading, the serializer sets ItemElementName to the element it found, which is how a
        /// string Item from CreditAddToBatch is told apart from TestCredentials.
        /// </summary>
        [XmlElement("BatchClose", typeof(PosBatchCloseRspType))]
        [XmlElement("CreditAccountVerify", typeof(AuthRspStatusType))]
        [XmlElement("CreditAddToBatch", typeof(string))]
        [XmlElement("CreditAuth", typeof(AuthRspStatusType))]
        [XmlElement("CreditReversal", typeof(AuthRspStatusType))]
        [XmlElement("CreditSale", typeof(AuthRspStatusType))]
        [XmlElement("TestCredentials", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public object Item { get; set; }

        [XmlIgnore]
        public ItemChoiceType1 ItemElementName { get; set; }
    }

    /// <summary>
    /// RspCode "00" is approved.
    /// </summary>
    [XmlType(Namespace = PosGatewayInterfaceClient.Namespace)]
    public class AuthRspStatusType
    {
        /// <summary>
        /// A string, so "00" keeps both digits.
        /// </summary>
        public string RspCode { get; set; }
        public string RspText { get; set; }
        public string AuthCode { get; set; }
        public string CardType { get; set; }
    }

    [XmlType(Namespace = PosGatewayInterfaceClient.Namespace)]
    public class PosBatchCloseRspType
    {
        public int BatchId { get; set; }
        public int BatchSeqNbr { get; set; }
        /// <summary>
        /// Decimal, read culture-free like Amt.
        /// </summary>
        public decimal TotalAmt { get; set; }
    }
}
