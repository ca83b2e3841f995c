/*
 * Moves Heartland credentials between a one-off XML file, the kiosk's database settings and the
 * in-memory HeartlandCredential. LoadFromFile reads the file if it is present, pushes its values
 * into the database through Save, and then renames the file to a backup, so a later call finds no
 * file and returns its argument unchanged. Save stages all twelve properties with
 * SetConfigProperties, under the same keys LoadConfigProperties reads, and then commits them with
 * SaveToDB. The ToXml overloads render Portico request and response objects as XML strings for
 * logging or storage.
 */
using Kiosk.Configuration;
using NLog;
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace CreditHandler
{
    public static class HeartlandExtensions
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Paths are relative to the process's working directory, so the file read is
        /// Config/Kiosk.Heartland.config under it.
        /// </summary>
        private static string configFilePath = "Config";
        private static string configFile = "Kiosk.Heartland.config";

        /// <summary>
        /// Returns the credential built from the file, not the one passed in, because the
        /// deserializer creates a new instance, so callers must use the return value. If there is
        /// no file, or an exception occurs before deserializing, the argument comes back untouched.
        /// An exception after deserializing still returns the file's values, but the file may stay
        /// in place.
        /// </summary>
        public static HeartlandCredential LoadFromFile(this HeartlandCredential credential, KioskConfiguration configuration)
        {
            try
            {
                // The file exists only until an import succeeds, so its presence is what triggers
                // an import.
                if (File.Exists(configFilePath + "/" + configFile))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(HeartlandCredential));
                    string filename = configFilePath + "/" + configFile;
                    XmlReaderSettings settings = new XmlReaderSettings();
                    settings.IgnoreComments = true;
                    using (XmlReader reader = XmlReader.Create(filename, settings))
                    {
                        // Elements missing from the file keep the constructor's defaults, because
                        // XmlSerializer starts from a freshly constructed HeartlandCredential.
                        credential = (HeartlandCredential)serializer.Deserialize(reader);
                    }
                    // Saving happens before the rename, so a failed read leaves the file in place
                    // for the next start. A database failure also leaves the file in place.
                    if (!Save(credential, configuration))
                    {
                        return credential;
                    }
                    string backupFile = configFilePath + "/" + configFile + ".bak";   // Renaming the current file to a backup file
                    // Any older backup is deleted first, since FileInfo.MoveTo fails when the
                    // destination already exists; the backup always holds the most recently
                    // imported file.
                    if (File.Exists(backupFile))
                    {
                        File.Delete(backupFile);
                    }
                    new FileInfo(configFilePath + "/" + configFile).MoveTo(backupFile);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "An unhandled exception has occurred while attempting to Load Heartland credentials file");
            }
            return credential;
        }

        /// <summary>
        /// Fills every field from database settings, falling back to the literal defaults when a
        /// setting is missing. These fallbacks differ from the constructor's defaults for DeviceId,
        /// LicenseId, SiteId, TalveNoUri and TalveNoToken, so the outcome depends on which path
        /// built the object.
        /// </summary>
        public static HeartlandCredential LoadConfigProperties(this HeartlandCredential credential, KioskConfiguration config)
        {
            credential.DeveloperId = config.GetSetting("CreditHandler.Heartland.DeveloperId").DefaultString("YOUR_DEVELOPER_ID");
            credential.DeviceId = config.GetSetting("CreditHandler.Heartland.DeviceId").ToInt(6215059);
            credential.EncryptionVersionType = config.GetSetting("CreditHandler.Heartland.EncryptionVersionType").DefaultString("02");
            credential.LicenseId = config.GetSetting("CreditHandler.Heartland.LicenseId").ToInt(122218);
            credential.Password = config.GetSetting("CreditHandler.Heartland.Password").DefaultString(string.Empty);
            credential.SiteId = config.GetSetting("CreditHandler.Heartland.SiteId").ToInt(122246);
            credential.StoredValueName = config.GetSetting("CreditHandler.Heartland.StoredValueName").DefaultString("TalveNo");
            credential.Uri = config.GetSetting("CreditHandler.Heartland.Uri").DefaultString("https://api2-c.heartlandportico.com/Hps.Exchange.PosGateway/PosGatewayService.asmx");
            credential.TalveNoToken = config.GetSetting("CreditHandler.Heartland.TalveNoToken").DefaultString("YOUR_API_TOKEN");
            credential.TalveNoUri = config.GetSetting("CreditHandler.Heartland.TalveNoUri").DefaultString("https://dev.cards-api.example/v1/");
            credential.Username = config.GetSetting("CreditHandler.Heartland.Username").DefaultString("YOUR_USERNAME");
            credential.VersionNbr = config.GetSetting("CreditHandler.Heartland.VersionNbr").DefaultString("2776");
            return credential;
        }


        /// <summary>
        /// Writes every property as a string, with integers in their default ToString form, under
        /// the keys LoadConfigProperties reads, so a save followed by a load gives back the same
        /// values. Save is the caller that follows this with SaveToDB.
        /// </summary>
        public static void SetConfigProperties(this HeartlandCredential credential, KioskConfiguration config)
        {
            config.UpsertSetting("CreditHandler.Heartland.DeveloperId", credential.DeveloperId);
            config.UpsertSetting("CreditHandler.Heartland.DeviceId", credential.DeviceId.ToString());
            config.UpsertSetting("CreditHandler.Heartland.EncryptionVersionType", credential.EncryptionVersionType);
            config.UpsertSetting("CreditHandler.Heartland.LicenseId", credential.LicenseId.ToString());
            config.UpsertSetting("CreditHandler.Heartland.Password", credential.Password);
            config.UpsertSetting("CreditHandler.Heartland.SiteId", credential.SiteId.ToString());
            config.UpsertSetting("CreditHandler.Heartland.StoredValueName", credential.StoredValueName);
            config.UpsertSetting("CreditHandler.Heartland.Uri", credential.Uri);
            config.UpsertSetting("CreditHandler.Heartland.TalveNoToken", credential.TalveNoToken);
            config.UpsertSetting("CreditHandler.Heartland.TalveNoUri", credential.TalveNoUri);
            config.UpsertSetting("CreditHandler.Heartland.Username", credential.Username);
            config.UpsertSetting("CreditHandler.Heartland.VersionNbr", credential.VersionNbr);
        }

        /// <summary>
        /// Returns true only when staging and SaveToDB both finish without throwing and SaveToDB
        /// reports success. Any exception is logged and yields false, which makes LoadFromFile keep
        /// the file.
        /// </summary>
        public static bool Save(this HeartlandCredential credential, KioskConfiguration config)
        {
            bool success = false;
            try
            {
                credential.SetConfigProperties(config);
                success = config.SaveToDB();
            }
            catch (Exception e)
            {
                logger.Error(e, "An exception was thrown while attempting to save Heartland Credential to the database");
            }
            return success;
        }

        #region XML Write Strings

        /// <summary>
        /// Serializes through an XmlWriter that omits the XML declaration, so the string starts at
        /// the root element. If serialization throws, the error is logged and whatever text was
        /// written so far is returned, which may be empty or partial.
        /// </summary>
        public static string ToXml(this HeartlandPorticoService.PosResponse response)
        {
            StringWriter writer = new StringWriter();
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(HeartlandPorticoService.PosResponse));
                using (XmlWriter xmlWriter = XmlWriter.Create(writer, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    serializer.Serialize(xmlWriter, response);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "An unhandled exception has occurred while attempting to save Heartland Portico Response to xml");
            }
            return writer.ToString();
        }

        /// <summary>
        /// Same pattern as the response overload, applied to a PosRequestVer10Transaction.
        /// </summary>
        public static string ToXml(this HeartlandPorticoService.PosRequestVer10Transaction request)
        {
            StringWriter writer = new StringWriter();
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(HeartlandPorticoService.PosRequestVer10Transaction));
                using (XmlWriter xmlWriter = XmlWriter.Create(writer, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    serializer.Serialize(xmlWriter, request);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "An unhandled exception has occurred while attempting to save Heartland Portico Response to xml");
            }
            return writer.ToString();
        }

        /// <summary>
        /// Same pattern again, applied to the whole PosRequest.
        /// </summary>
        public static string ToXml(this HeartlandPorticoService.PosRequest request)
        {
            StringWriter writer = new StringWriter();
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(HeartlandPorticoService.PosRequest));
                using (XmlWriter xmlWriter = XmlWriter.Create(writer, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    serializer.Serialize(xmlWriter, request);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "An unhandled exception has occurred while attempting to save Heartland Portico Response to xml");
            }
            return writer.ToString();
        }

        #endregion
    }
}
