/*
 * Holds the stored-value and card-registration settings plus one credential entry per terminal
 * type, which the USATExtensions methods fill from an XML file or kiosk settings and write back.
 */
using System;
using System.Collections.Generic;

namespace CreditHandler
{
    public class USATConfiguration
    {
        public String StoredValueName { get; set; }

        public Boolean CardRegistrationsEnabled { get; set; }
        public string CardRegistrationUri { get; set; }
        public string CardRegistrationWebsite { get; set; }
        public Boolean CardRegistrationAutoFill { get; set; }

        public List<USATCredential> USATCredentials { get; set; }

        /// <summary>
        /// Starts with an empty credential list; LoadDefaults supplies the entries that the
        /// settings loader fills in, so without it that loader has nothing to update.
        /// </summary>
        public USATConfiguration()
        {
            USATCredentials = new List<USATCredential>();
        }

        /// <summary>
        /// Resets every property to built-in values and replaces the credential list with exactly
        /// two entries, one for each terminal type the settings code reads and writes;
        /// registrations start disabled and auto-fill enabled.
        /// </summary>
        public void LoadDefaults()
        {
            StoredValueName = "More";
            CardRegistrationsEnabled = false;
            CardRegistrationUri = "https://getmore.usatech.com/soap/ps";
            CardRegistrationWebsite = "https://getmore.usatech.com";
            CardRegistrationAutoFill = true;

            USATCredentials = new List<USATCredential> 
            {
                new USATCredential
                {
                    TerminalType = USATTerminalType.CARDSWIPE_PROXIMITY,
                    Uri = "https://ec.usatech.com:9443/soap/ec2",
                    Username = "usat",
                    Password = "<password>",
                    Token = String.Empty,
                    SerialNumber = String.Empty
                },
                new USATCredential
                {
                    TerminalType = USATTerminalType.ECOMMERCE,
                    Uri = "https://ec.usatech.com:9443/soap/ec2",
                    Username = "usat",
                    Password = String.Empty,
                    Token = String.Empty,
                    SerialNumber = String.Empty
                }
            };
        }
    }

    /// <summary>
    /// Connection details for one terminal type; the settings code picks entries by TerminalType
    /// alone, so an entry of any other type is neither loaded nor saved.
    /// </summary>
    public class USATCredential
    {
        public USATTerminalType TerminalType { get; set; }
        public string Uri { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Token { get; set; }
        public string SerialNumber { get; set; }
    }

    /// <summary>
    /// Token and card id pair that ToUSATCardToken and ToXml move to and from an XML string.
    /// </summary>
    public class USATCardToken
    {
        public String Token { get; set; }
        public String CardId { get; set; }
    }
}
