/*
 * Holds the settings for the Heartland Portico gateway and the stored-value card service as plain
 * properties. XmlSerializer fills them from a file, and HeartlandExtensions copies them to and
 * from the kiosk's database settings.
 */
using System;

namespace CreditHandler
{
    public class HeartlandCredential
    {
        public string Uri { get; set; }
        public int LicenseId { get; set; }
        public int SiteId { get; set; }
        public int DeviceId { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string DeveloperId { get; set; }
        public string VersionNbr { get; set; }
        public string TalveNoUri { get; set; }
        public string TalveNoToken { get; set; }
        public string EncryptionVersionType { get; set; }
        public string StoredValueName { get; set; }

        /// <summary>
        /// Seeds the defaults that any load starts from. Password is never assigned here, so it
        /// stays null until a load sets it.
        /// </summary>
        public HeartlandCredential()
        {
            Uri = "https://api2-c.heartlandportico.com/Hps.Exchange.PosGateway/PosGatewayService.asmx";
            LicenseId = 165982;
            SiteId = 165980;
            DeviceId = 2497959;
            Username = "YOUR_USERNAME";
            DeveloperId = "YOUR_DEVELOPER_ID";
            VersionNbr = "2776";
            EncryptionVersionType = "02";
            TalveNoUri = "https://cards-api.example/v1/";
            TalveNoToken = string.Empty;
            StoredValueName = "TalveNo";
        }
    }
}
