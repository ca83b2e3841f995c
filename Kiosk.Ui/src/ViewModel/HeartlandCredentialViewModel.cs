/*
 * A view model for editing a Heartland payment credential and the related TalveNo endpoint
 * settings. Each property reads and writes one field of the wrapped HeartlandCredential and raises
 * a change notification only when the value actually differs. TerminalApi works out the
 * environment from the current Uri. Setting it writes a whole preset of testing or production
 * values through those same property setters. Save then hands the edited credential to the kiosk
 * configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CreditHandler;
using GalaSoft.MvvmLight;
using Kiosk.Configuration;

namespace Kiosk.Ui.ViewModel
{
    public class HeartlandCredentialViewModel : ObservableObject
    {
        /// <summary>
        /// Every setter writes straight into this object, so edits are visible on it immediately,
        /// before Save is called.
        /// </summary>
        private readonly HeartlandCredential config;
        /// <summary>
        /// Only used by Save, as the target passed to SetConfigProperties.
        /// </summary>
        private KioskConfiguration kioskConfiguration;

        // heartland defined testing settings
        private string TestUsername = "YOUR_TEST_USERNAME";
        private int TestLicenseId = 0;
        private int TestSiteId = 0;
        private int TestDeviceId = 0;
        private string TestUri = "https://cert.api2.heartlandportico.com/Hps.Exchange.PosGateway/POSgatewayservice.asmx";
        /// <summary>
        /// Applied to TalveNoUri together with the Heartland test settings when TerminalApi is set
        /// to Testing.
        /// </summary>
        private string TestTalveNoUri = "https://dev.vending-api.example/v1/";

        // heartland defined production settings
        private string ProdUsername = "YOUR_PROD_USERNAME";
        private int ProdLicenseId = 0;
        private int ProdSiteId = 0;
        private int ProdDeviceId = 0;
        private string ProdUri = "https://api2-c.heartlandportico.com/Hps.Exchange.PosGateway/PosGatewayService.asmx";
        private string ProdTalveNoUri = "https://vending-api.example/v1/";

        // same for testing and production
        private string DefaultDeveloperId = "YOUR_DEVELOPER_ID";
        private string DefaultVersionNbr = "YOUR_VERSION_NBR";
        /// <summary>
        /// Shared by both presets, so switching environment always leaves EncryptionVersionType at
        /// "02" even if it was edited by hand.
        /// </summary>
        private string DefaultEncryptionVersionType = "02";


        /// <summary>
        /// Nothing is copied or validated here, and properties read the wrapped credential's
        /// current values on demand.
        /// </summary>
        public HeartlandCredentialViewModel(HeartlandCredential config, KioskConfiguration kioskConfiguration)
        {
            this.config = config;
            this.kioskConfiguration = kioskConfiguration;
        }

        public string DeveloperId
        {
            get
            {
                return config.DeveloperId;
            }
            set
            {
                // Unchanged values raise no PropertyChanged, which keeps two-way bindings from
                // re-notifying when they write back the value they just read.
                if (value != config.DeveloperId)
                {
                    config.DeveloperId = value;
                    RaisePropertyChanged("DeveloperId");
                }
            }
        }

        public int DeviceId
        {
            get
            {
                return config.DeviceId;

            }
            set
            {
                // Same compare, assign and notify pattern as DeveloperId; the ints compare by
                // value.
                if (value != config.DeviceId)
                {
                    config.DeviceId = value;
                    RaisePropertyChanged("DeviceId");
                }
            }
        }

        public string EncryptionVersionType
        {
            get
            {
                return config.EncryptionVersionType;
            }
            set
            {
                if (value != config.EncryptionVersionType)
                {
                    config.EncryptionVersionType = value;
                    RaisePropertyChanged("EncryptionVersionType");
                }
            }
        }

        public int LicenseId
        {
            get
            {
                return config.LicenseId;

            }
            set
            {
                if (value != config.LicenseId)
                {
                    config.LicenseId = value;
                    RaisePropertyChanged("LicenseId");
                }
            }
        }

        public string Password
        {
            get
            {
                return config.Password;

            }
            set
            {
                // Plain string equality, so null and an empty string count as different and
                // trigger a notification.
                if (value != config.Password)
                {
                    config.Password = value;
                    RaisePropertyChanged("Password");
                }
            }
        }

        public int SiteId
        {
            get
            {
                return config.SiteId;

            }
            set
            {
                if (value != config.SiteId)
                {
                    config.SiteId = value;
                    RaisePropertyChanged("SiteId");
                }
            }
        }


        /// <summary>
        /// get the credit card api type based on uri.
        /// set the uri and username based on production or testing
        /// </summary>
        public HeartlandApiType TerminalApi
        {
            get {
                // Testing is reported only on an exact, case-sensitive match with TestUri. Any
                // other value, including null or a hand-edited test address, reads as Production.
                if (config.Uri == TestUri)
                {
                    return HeartlandApiType.Testing;

                }

                return HeartlandApiType.Production;
            }
            set
            {
                // Each assignment below goes through the public property, so every field that
                // changes raises its own PropertyChanged and bound inputs refresh. Uri is set
                // first, which is what the getter later reads back.
                if (value == HeartlandApiType.Production)
                {
                    Uri = ProdUri;
                    Username = ProdUsername;
                    TalveNoUri = ProdTalveNoUri;
                    // Switching environment replaces the license, site and device ids with that
                    // environment's values, discarding ids the operator typed in. Password and
                    // TalveNoToken are never touched by the switch.
                    LicenseId = ProdLicenseId;
                    SiteId = ProdSiteId;
                    DeviceId = ProdDeviceId;
                    EncryptionVersionType = DefaultEncryptionVersionType;
                    DeveloperId = DefaultDeveloperId;
                    VersionNbr = DefaultVersionNbr;
                }
                else if(value == HeartlandApiType.Testing)
                {
                    Uri = TestUri;
                    Username = TestUsername;
                    TalveNoUri = TestTalveNoUri;
                    LicenseId = TestLicenseId;
                    SiteId = TestSiteId;
                    DeviceId = TestDeviceId;
                    EncryptionVersionType = DefaultEncryptionVersionType;
                    DeveloperId = DefaultDeveloperId;
                    VersionNbr = DefaultVersionNbr;
                }
                // Raised unconditionally, even when the same environment is chosen again or
                // nothing changed. Bindings then re-read the getter, which is derived from Uri.
                RaisePropertyChanged("TerminalApi");
            }
        }

        /// <summary>
        /// get the list of api types
        /// </summary>
        public IEnumerable<HeartlandApiType> HeartlandApiTypes
        {
            get
            {
                // Rebuilt from Enum.GetValues on every read, listing the enum members in ascending
                // numeric order for a selection list.
                return (from HeartlandApiType url in Enum.GetValues(typeof(HeartlandApiType))
                    select url);
            }
        }

        public string Uri
        {
            get
            {
                return config.Uri;
            }
            set
            {
                // Editing Uri directly also changes what TerminalApi reports, though no
                // TerminalApi notification is raised here.
                if (value != config.Uri)
                {
                    config.Uri = value;
                    RaisePropertyChanged("Uri");
                }
            }
        }

        public string TalveNoToken
        {
            get
            {
                return config.TalveNoToken;
            }
            set
            {
                // The TerminalApi presets never set this token, so it survives environment
                // switches.
                if (value != config.TalveNoToken)
                {
                    config.TalveNoToken = value;
                    RaisePropertyChanged("TalveNoToken");
                }
            }
        }

        public string TalveNoUri
        {
            get
            {
                return config.TalveNoUri;
            }
            set
            {
                // The TerminalApi setter overwrites this value whenever an environment is chosen.
                if (value != config.TalveNoUri)
                {
                    config.TalveNoUri = value;
                    RaisePropertyChanged("TalveNoUri");
                }
            }
        }

        public string Username
        {
            get
            {
                return config.Username;
            }
            set
            {
                if (value != config.Username)
                {
                    config.Username = value;
                    RaisePropertyChanged("Username");
                }
            }
        }

        public string VersionNbr 
        {
            get
            {
                return config.VersionNbr;
            }
            set
            {
                if (value != config.VersionNbr)
                {
                    config.VersionNbr = value;
                    RaisePropertyChanged("VersionNbr");
                }
            }
        }

        public void Save()
        {
            // All edits made through this view model are passed to the kiosk configuration only at
            // this point; the credential's own SetConfigProperties decides how they are applied.
            config.SetConfigProperties(kioskConfiguration);
        }

        
    }
}
