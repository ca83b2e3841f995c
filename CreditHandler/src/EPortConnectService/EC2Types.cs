using System.Xml.Serialization;

namespace CreditHandler.EPortConnectService
{
    // The ePort Connect answers USAT.cs reads, with only the members it reads; each comes back as
    // element "return" (see ec2PortTypeClient), its fields as elements in ec2PortTypeClient.Namespace.

    /// <summary>
    /// Answer to batch and untokenize, and the fields every answer has.
    /// </summary>
    [XmlType(Namespace = ec2PortTypeClient.Namespace)]
    public class EC2Response
    {
        public int returnCode { get; set; }
        public string returnMessage { get; set; }
        public string serialNumber { get; set; }
    }

    /// <summary>
    /// newPassword is the terminal's rotated password, empty when unchanged.
    /// </summary>
    [XmlType(Namespace = ec2PortTypeClient.Namespace)]
    public class EC2ProcessUpdatesResponse : EC2Response
    {
        public string newPassword { get; set; }
    }

    /// <summary>
    /// Answer to getCardInfoEncrypted/getCardInfoPlain: balanceAmount in cents, attributes as
    /// "key=value" lines.
    /// </summary>
    [XmlType(Namespace = ec2PortTypeClient.Namespace)]
    public class EC2CardInfo : EC2Response
    {
        public long cardId { get; set; }
        public long consumerId { get; set; }
        public long balanceAmount { get; set; }
        public string attributes { get; set; }
    }

    /// <summary>
    /// Answer to chargeEncrypted/chargePlain: actionCode 1 with newTranId asks for a resend under
    /// that id; attributes as "key=value" lines (adjustedBalanceAmount in cents).
    /// </summary>
    [XmlType(Namespace = ec2PortTypeClient.Namespace)]
    [XmlInclude(typeof(EC2ReplenishResponse))]
    public class EC2AuthResponse : EC2Response
    {
        public int actionCode { get; set; }
        public long newTranId { get; set; }
        public long cardId { get; set; }
        public string attributes { get; set; }
    }

    /// <summary>
    /// Answer to replenishEncrypted/replenishCash: the new balance in cents.
    /// </summary>
    [XmlType(Namespace = ec2PortTypeClient.Namespace)]
    public class EC2ReplenishResponse : EC2AuthResponse
    {
        public long replenishBalanceAmount { get; set; }
    }

    /// <summary>
    /// Answer to tokenizeEncrypted.
    /// </summary>
    [XmlType(Namespace = ec2PortTypeClient.Namespace)]
    public class EC2TokenResponse : EC2Response
    {
        public string tokenHex { get; set; }
        public long cardId { get; set; }
    }
}
