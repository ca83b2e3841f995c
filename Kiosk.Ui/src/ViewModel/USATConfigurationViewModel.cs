/*
 * View models that let a settings screen edit card-payment credentials and registration settings
 * held in a USATConfiguration. USATConfigurationViewModel wraps the configuration, finds or
 * creates one credential for each of two terminal types, and hands each to a
 * USATCredentialViewModel. Property setters write straight into the wrapped configuration objects
 * and raise change notifications only when the value differs. Save passes the edited configuration
 * on through SetConfigProperties. Choosing an API type fills in a preset username, endpoint and
 * token in one step.
 */
using CreditHandler;
using Kiosk.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kiosk.Ui.ViewModel
{
    /// <summary>
    /// Edits one USATCredential in place, so every change made here is already in the object held
    /// by the configuration's credential list.
    /// </summary>
    public class USATCredentialViewModel: GalaSoft.MvvmLight.ObservableObject {
        private CreditHandler.USATCredential cred;

        /// <summary>
        /// Preset values copied into the credential when TerminalApi is set; they are never read
        /// anywhere else.
        /// </summary>
        private string DefaultEccUsername = "vendexch";
        private string DefaultUsername = "usat";
        /// <summary>
        /// Token text assigned when Testing is chosen; Production clears the token instead.
        /// </summary>
        private string DefaultEccToken = @"-----BEGIN CERTIFICATE-----
        MIIDojCCAoqgAwIBAgIQepBTtxKxT65DpcZaiQDcvTANBgkqhkiG9w0BAQUFADBRMRMwEQYKCZIm
        iZPyLGQBGRYDY29tMRcwFQYKCZImiZPyLGQBGRYHdXNhdGVjaDEhMB8GA1UEAxMYVVNBIFRlY2hu
        b2xvZ2llcyBSb290IENBMB4XDTA2MDMxNjE2MTkzNloXDTE3MDcxMTE4MTAxNlowUTETMBEGCgmS
        JomT8ixkARkWA2NvbTEXMBUGCgmSJomT8ixkARkWB3VzYXRlY2gxITAfBgNVBAMTGFVTQSBUZWNo
        bm9sb2dpZXMgUm9vdCBDQTCCASIwDQYJKoZIhvcNAQEBBQADggEPADCCAQoCggEBAM1WEv7grG1o
        jsio0Icxj8CdccJI//yddiNkXlUyiDFpvSdybYZeRfRP59xZFDKoHM4qx969JRTKtUQWEGbyKmQg
        nhwt5bgvcRKTvKIFtq/85CMdFZaq3D3hC0J23Hn/oEvenhAlU1FqCIN4w3BnB4tJdt0sH8H3PvUy
        TNnou3zksHtVp8ckPpwsxflfgGnL+oFO73GbR75U4oWFeJpqAQOyxY6nSRwRUJVl38nVCSY+stWN
        LBaDSNyAkS3ET/DaCVs5Achdn/2SqUMRivvoFfw+X94qkEF1nO6VJk3G1iEW6V3miVb1u55NPgym
        H8VeMtl3VDyT+7Ag5UUljezvJjMCAwEAAaN2MHQwCwYDVR0PBAQDAgGGMA8GA1UdEwEB/wQFMAMB
        Af8wHQYDVR0OBBYEFHFcjBLouqY0D123BXyDH0x0pNI0MBAGCSsGAQQBgjcVAQQDAgEBMCMGCSsG
        AQQBgjcVAgQWBBT506SXvi+Xim99ueBu28+KJuDdVzANBgkqhkiG9w0BAQUFAAOCAQEACtM5tpG4
        L4U2CfH5oEEpKDXo8gZGNwt98SRWzBYaq+SgMihlA21x5Kj8giSiYrBNY5P37cdH1nhizx6lZdNo
        43LG3mAPMGz0PNpGmJ7vuCioQqaWwbvb8R/o8BPDSxgWDNpiA2bwDL+z1J3/TbKmA090jqVnaXBH
        zRa08OxJ0J40FMHfl2Tos5kCDT7e0XzTf/mkkN6+7cjKQcwe2yO/+AKGcRleBGE/8kPp0NS0XxHJ
        GByi9CiZZqJf2oQrDR/cRHD/0xnhP+g7OCV5XZnGwnhTOlDOIpJdySZwN5RtBYH/Bb0hw6Mfev8J
        Qp0VszwpugD4yJ4+qGQD4nhw8q731g==
        -----END CERTIFICATE-----";

        private string DefaultEccUri = "https://ec-ecc.usatech.com:9443/soap/ec2";
        private string DefaultUri = "https://ec.usatech.com:9443/soap/ec2";

        /// <summary>
        /// The mode is not stored anywhere: it is read back from the credential's Uri each time.
        /// </summary>
        public USATApiType TerminalApi
        {
            get
            {
                // Only an exact match with the testing endpoint reads as Testing, so a null Uri, a
                // hand-edited Uri or the production Uri all report Production.
                if (cred.Uri == DefaultEccUri)
                {
                    return USATApiType.Testing;
                }

                return USATApiType.Production;
            }
            set
            {
                // Assigning through the public properties lets each changed field raise its own
                // notification; Password and SerialNumber keep their values.
                if (value == USATApiType.Production)
                {
                    Username = this.DefaultUsername;
                    Uri = this.DefaultUri;
                    Token = string.Empty;
                }
                else if (value == USATApiType.Testing)
                {
                    Username = this.DefaultEccUsername;
                    Uri = this.DefaultEccUri;
                    Token = this.DefaultEccToken;
                }

                // Raised on every set, even when the same mode is chosen again, so the bound
                // selector always refreshes.
                RaisePropertyChanged(nameof(TerminalApi));
            }
        }

        /// <summary>
        /// Lists every USATApiType value in declaration order (Production, then Testing), suitable
        /// as a selector's item source.
        /// </summary>
        public IEnumerable<USATApiType> USATApiTypes {
            get
            {
                return Enum.GetValues(typeof(USATApiType)).Cast<USATApiType>();
            }
        }

        public USATTerminalType TerminalType
        {
            get
            {
                return cred.TerminalType;
            }
            set
            {
                // Comparing first means writing an unchanged value raises no notification; the
                // same pattern is used by each setter below.
                if (value != cred.TerminalType)
                {
                    cred.TerminalType = value;
                    RaisePropertyChanged("TerminalType");
                }
            }
        }

        public IEnumerable<USATTerminalType> USATTerminalTypes {
            get
            {
                return Enum.GetValues(typeof(USATTerminalType)).Cast<USATTerminalType>();
            }
        }
        
        /// <summary>
        /// Editing Uri by hand can switch what TerminalApi reports, since TerminalApi compares
        /// against this value.
        /// </summary>
        public string Uri
        {
            get
            {
                return cred.Uri;
            }
            set
            {
                if (value != cred.Uri)
                {
                    cred.Uri = value;
                    RaisePropertyChanged("Uri");
                }
            }
        }

        public string Token
        {
            get
            {
                return cred.Token;
            }
            set
            {
                if (value != cred.Token)
                {
                    cred.Token = value;
                    RaisePropertyChanged("Token");
                }
            }
        }

        public string Username
        {
            get
            {
                return cred.Username;
            }
            set
            {
                if (value != cred.Username)
                {
                    cred.Username = value;
                    RaisePropertyChanged("Username");
                }
            }
        }

        public string Password
        {
            get
            {
                return cred.Password;
            }
            set
            {
                if (value != cred.Password)
                {
                    cred.Password = value;
                    RaisePropertyChanged("Password");
                }
            }
        }

        public string SerialNumber
        {
            get
            {
                return cred.SerialNumber;
            }
            set
            {
                if (value != cred.SerialNumber)
                {
                    cred.SerialNumber = value;
                    RaisePropertyChanged("SerialNumber");
                }
            }
        }

        /// <summary>
        /// Keeps the given credential by reference; the getters and setters use it directly.
        /// </summary>
        public USATCredentialViewModel(USATCredential cred)
        {
            this.cred = cred;
        }
    }

    /// <summary>
    /// Exposes the shared settings and the two per-terminal credential editors, backed directly by
    /// the given configuration.
    /// </summary>
    public class USATConfigurationViewModel : GalaSoft.MvvmLight.ObservableObject
    {
        private readonly USATConfiguration config;
        /// <summary>
        /// Kept only so Save can pass it to SetConfigProperties.
        /// </summary>
        private KioskConfiguration kioskConfiguration;
        private USATCredentialViewModel usatCredentialCardswipeProximity;
        private USATCredentialViewModel usatCredentialEcommerce;

        public string StoredValueName
        {
            get
            {
                return config.StoredValueName;
            }
            set
            {
                if (value != config.StoredValueName)
                {
                    config.StoredValueName = value;
                    RaisePropertyChanged("StoredValueName");
                }
            }
        }

        public bool CardRegistrationsEnabled
        {
            get
            {
                return config.CardRegistrationsEnabled;
            }
            set
            {
                if (value != config.CardRegistrationsEnabled)
                {
                    config.CardRegistrationsEnabled = value;
                    RaisePropertyChanged(nameof(CardRegistrationsEnabled));
                }
            }
        }

        public string CardRegistrationUri
        {
            get
            {
                return config.CardRegistrationUri;
            }
            set
            {
                if (value != config.CardRegistrationUri)
                {
                    config.CardRegistrationUri = value;
                    RaisePropertyChanged(nameof(CardRegistrationUri));
                }
            }
        }

        /// <summary>
        /// Private, so a binding cannot reach it.
        /// </summary>
        private string CardRegistrationWebsite
        {
            get
            {
                return config.CardRegistrationWebsite;
            }
            set
            {
                if (value != config.CardRegistrationWebsite)
                {
                    config.CardRegistrationWebsite = value;
                    RaisePropertyChanged(nameof(CardRegistrationWebsite));
                }
            }
        }

        /// <summary>
        /// Replacing this wrapper does not change which credential sits in config's list; only the
        /// constructor links wrappers to list entries.
        /// </summary>
        public USATCredentialViewModel UsatCredentialCardswipeProximity
        {
            get
            {
                return this.usatCredentialCardswipeProximity;
            }
            set
            {
                if (value != this.usatCredentialCardswipeProximity)
                {
                    this.usatCredentialCardswipeProximity = value;
                    RaisePropertyChanged(nameof(UsatCredentialCardswipeProximity));
                }
            }
        }

        public USATCredentialViewModel UsatCredentialEcommerce
        {
            get
            {
                return this.usatCredentialEcommerce;
            }
            set
            {
                if (value != this.usatCredentialEcommerce)
                {
                    this.usatCredentialEcommerce = value;
                    RaisePropertyChanged(nameof(UsatCredentialEcommerce));
                }
            }
        }

        public USATConfigurationViewModel(USATConfiguration config, KioskConfiguration kioskConfiguration)
        {
            this.config = config;
            this.kioskConfiguration = kioskConfiguration;

            // Takes the first credential of this terminal type; if several share the type, the
            // later ones are not edited here.
            var cred = config.USATCredentials.Where(x => x.TerminalType == USATTerminalType.CARDSWIPE_PROXIMITY).FirstOrDefault();
            // When none exists, a new credential with only its terminal type set is added to the
            // configuration's list, so the editor always has a target and the new entry is
            // included when the configuration is saved.
            if (cred == null)
            {
                cred = new USATCredential()
                {
                    TerminalType = USATTerminalType.CARDSWIPE_PROXIMITY,
                };
                config.USATCredentials.Add(cred);
            }
            this.usatCredentialCardswipeProximity = new USATCredentialViewModel(cred);

            // Same lookup as above for the e-commerce terminal, reusing the local variable.
            cred = config.USATCredentials.Where(x => x.TerminalType == USATTerminalType.ECOMMERCE).FirstOrDefault();
            if (cred == null)
            {
                cred = new USATCredential()
                {
                    TerminalType = USATTerminalType.ECOMMERCE,
                };
                config.USATCredentials.Add(cred);
            }
            this.usatCredentialEcommerce = new USATCredentialViewModel(cred);
        }

        /// <summary>
        /// Edits are already in config by this point; this only calls config.SetConfigProperties
        /// with the kiosk configuration supplied at construction.
        /// </summary>
        public void Save()
        {
            config.SetConfigProperties(kioskConfiguration);
        }
    }

    /// <summary>
    /// Same two values as USATApiType.
    /// </summary>
    public enum HeartlandApiType
    {
        Production,
        Testing,
    }

    /// <summary>
    /// Chooses the preset set of username, endpoint and token applied by
    /// USATCredentialViewModel.TerminalApi.
    /// </summary>
    public enum USATApiType
    {
        Production,
        Testing,
    }
}
