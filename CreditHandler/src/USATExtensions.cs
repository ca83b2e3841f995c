/*
 * Moves USAT settings between a legacy XML file, the kiosk settings store and memory, and adds
 * serialization, id and currency helpers for the payment code. LoadFromFile imports the file once:
 * it deserializes it, saves it through Save, which calls SetConfigProperties and then the database
 * write, and only after a successful save renames the file to a backup. LoadConfigProperties reads
 * the same setting keys that SetConfigProperties writes, so both must change together. The
 * remaining helpers each stand alone and log failures rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using CreditHandler.EPortConnectService;
using Kiosk.Configuration;
using NLog;

namespace CreditHandler
{
    public static class USATExtensions
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger(); //NLog
        /// <summary>
        /// Relative folder, so the file is looked up under the process working directory.
        /// </summary>
        private static string configFilePath = "Config";
        private static string configFile = "Kiosk.USAT.config";

        /// <summary>
        /// Returns the deserialized configuration when the file exists, otherwise the instance
        /// passed in; callers must use the return value, because reassigning the parameter does not
        /// change their reference.
        /// </summary>
        public static USATConfiguration LoadFromFile(this USATConfiguration usatConfiguration, KioskConfiguration configuration)
        {
            try
            {
                // No file means nothing to import, and the passed-in configuration comes back
                // untouched.
                if (File.Exists(configFilePath + "/" + configFile))
                {
                    XmlSerializer xs = new XmlSerializer(typeof(USATConfiguration));
                    string path = configFilePath + "/" + configFile;

                    // Comments in the file are skipped while reading, so they never reach the
                    // serializer.
                    XmlReaderSettings settings = new XmlReaderSettings();
                    settings.IgnoreComments = true;
                    using (XmlReader reader = XmlReader.Create(path, settings))
                    {
                        usatConfiguration = (USATConfiguration)xs.Deserialize(reader);
                    }

                    // A stored URI has one host-name fragment swapped for another; an empty or
                    // missing value gets a fixed default instead, so both properties are non-empty
                    // after import.
                    usatConfiguration.CardRegistrationUri = !String.IsNullOrEmpty(usatConfiguration.CardRegistrationUri) ? usatConfiguration.CardRegistrationUri.Replace("usatech", "cantaloupe") : usatConfiguration.CardRegistrationUri = "https://getmore.cantaloupe.com/soap/ps";
                    usatConfiguration.CardRegistrationWebsite = !String.IsNullOrEmpty(usatConfiguration.CardRegistrationWebsite) ? usatConfiguration.CardRegistrationWebsite.Replace("usatech", "cantaloupe") : usatConfiguration.CardRegistrationWebsite = "https://getmore.cantaloupe.com";

                    // Save reports failure by returning false and does not throw. A failed
                    // database write leaves the file in place, so a later call imports it again.
                    if (!usatConfiguration.Save(configuration))
                    {
                        logger.Error("USAT credentials file could not be saved to the database; leaving file in place");
                        return usatConfiguration;
                    }

                    // The old backup is deleted first because FileInfo.MoveTo throws when the
                    // target already exists; moving the file aside stops the next call from
                    // importing it again.
                    var backupPath = configFilePath + "/" + configFile + ".bak";

                    if (File.Exists(backupPath))
                    {
                        File.Delete(backupPath);
                    }

                    var file = new FileInfo(configFilePath + "/" + configFile);
                    file.MoveTo(backupPath);
                }
            }
            catch (Exception e)
            {
                // Any failure, including a missing or locked file during the move, is logged only;
                // the method then returns whatever the variable holds, which is the original
                // instance if deserialization failed.
                logger.Error(e, "An unhandled exception has occurred while attempting to Load USAT credentials file");
            }

            return usatConfiguration;
        }

        /// <summary>
        /// Calls LoadDefaults first so the credential list has its two entries before the loop,
        /// then overwrites each property from the kiosk setting of the same key, falling back to
        /// the literal given to DefaultString or ToBool. StoredValueName falls back to a different
        /// word than LoadDefaults uses, so the setting-level default wins.
        /// </summary>
        public static USATConfiguration LoadConfigProperties(this USATConfiguration usatConfig, KioskConfiguration config)
        {
            usatConfig.LoadDefaults();

            usatConfig.StoredValueName = config.GetSetting("CreditHandler.USAT.StoredValueName").DefaultString("Loyalty");

            usatConfig.CardRegistrationsEnabled = config.GetSetting("CreditHandler.USAT.CardRegistrationsEnabled").ToBool(false);
            usatConfig.CardRegistrationUri = config.GetSetting("CreditHandler.USAT.CardRegistrationUri").DefaultString("https://getmore.cantaloupe.com/soap/ps");
            usatConfig.CardRegistrationWebsite = config.GetSetting("CreditHandler.USAT.CardRegistrationWebsite").DefaultString("https://getmore.cantaloupe.com");
            usatConfig.CardRegistrationAutoFill = config.GetSetting("CreditHandler.USAT.CardRegistrationAutoFill").ToBool(true);

            // Only entries whose type matches one of the two branches are filled; both branches
            // use the same key layout with the type name in the middle.
            foreach (var item in usatConfig.USATCredentials)
            {
                if (item.TerminalType == USATTerminalType.CARDSWIPE_PROXIMITY)
                {
                    item.Uri = config.GetSetting("CreditHandler.USAT.CARDSWIPE_PROXIMITY.Uri").DefaultString("https://ec.usatech.com:9443/soap/ec2");
                    item.Username = config.GetSetting("CreditHandler.USAT.CARDSWIPE_PROXIMITY.Username").DefaultString("usat");
                    item.Password = config.GetSetting("CreditHandler.USAT.CARDSWIPE_PROXIMITY.Password").DefaultString(String.Empty);
                    item.Token = config.GetSetting("CreditHandler.USAT.CARDSWIPE_PROXIMITY.Token").DefaultString(String.Empty);
                    item.SerialNumber = config.GetSetting("CreditHandler.USAT.CARDSWIPE_PROXIMITY.SerialNumber").DefaultString(String.Empty);
                }

                if (item.TerminalType == USATTerminalType.ECOMMERCE)
                {
                    item.Uri = config.GetSetting("CreditHandler.USAT.ECOMMERCE.Uri").DefaultString("https://ec.usatech.com:9443/soap/ec2");
                    item.Username = config.GetSetting("CreditHandler.USAT.ECOMMERCE.Username").DefaultString("usat");
                    item.Password = config.GetSetting("CreditHandler.USAT.ECOMMERCE.Password").DefaultString(String.Empty);
                    item.Token = config.GetSetting("CreditHandler.USAT.ECOMMERCE.Token").DefaultString(String.Empty);
                    item.SerialNumber = config.GetSetting("CreditHandler.USAT.ECOMMERCE.SerialNumber").DefaultString(String.Empty);
                }
            }

            return usatConfig;
        }

        /// <summary>
        /// Writes under the exact keys LoadConfigProperties reads; booleans are stored as the
        /// strings True and False. Nothing is persisted here, since Save follows this with the
        /// database write.
        /// </summary>
        public static void SetConfigProperties(this USATConfiguration usatConfig, KioskConfiguration config)
        {
            config.UpsertSetting("CreditHandler.USAT.StoredValueName", usatConfig.StoredValueName);

            config.UpsertSetting("CreditHandler.USAT.CardRegistrationsEnabled", usatConfig.CardRegistrationsEnabled ? "True" : "False");
            config.UpsertSetting("CreditHandler.USAT.CardRegistrationUri", usatConfig.CardRegistrationUri);
            config.UpsertSetting("CreditHandler.USAT.CardRegistrationWebsite", usatConfig.CardRegistrationWebsite);
            config.UpsertSetting("CreditHandler.USAT.CardRegistrationAutoFill", usatConfig.CardRegistrationAutoFill ? "True" : "False");

            foreach (var item in usatConfig.USATCredentials)
            {
                if (item.TerminalType == USATTerminalType.CARDSWIPE_PROXIMITY)
                {
                    config.UpsertSetting("CreditHandler.USAT.CARDSWIPE_PROXIMITY.Uri", item.Uri);
                    config.UpsertSetting("CreditHandler.USAT.CARDSWIPE_PROXIMITY.Username", item.Username);
                    config.UpsertSetting("CreditHandler.USAT.CARDSWIPE_PROXIMITY.Password", item.Password);
                    config.UpsertSetting("CreditHandler.USAT.CARDSWIPE_PROXIMITY.Token", item.Token);
                    config.UpsertSetting("CreditHandler.USAT.CARDSWIPE_PROXIMITY.SerialNumber", item.SerialNumber);
                }

                if (item.TerminalType == USATTerminalType.ECOMMERCE)
                {
                    config.UpsertSetting("CreditHandler.USAT.ECOMMERCE.Uri", item.Uri);
                    config.UpsertSetting("CreditHandler.USAT.ECOMMERCE.Username", item.Username);
                    config.UpsertSetting("CreditHandler.USAT.ECOMMERCE.Password", item.Password);
                    config.UpsertSetting("CreditHandler.USAT.ECOMMERCE.Token", item.Token);
                    config.UpsertSetting("CreditHandler.USAT.ECOMMERCE.SerialNumber", item.SerialNumber);
                }
            }
        }

        /// <summary>
        /// Returns true only when SaveToDB reports success; a false result or any exception from
        /// upserting or saving gives false, with exceptions logged rather than thrown.
        /// </summary>
        public static bool Save(this USATConfiguration usatConfig, KioskConfiguration config)
        {
            Boolean success = false;

            try
            {
                SetConfigProperties(usatConfig, config);

                success = config.SaveToDB();
            }
            catch (Exception e)
            {
                logger.Error(e, "An exception was thrown while attempting to save USAT Configuration Properties to the database");
            }

            return success;
        }

        /// <summary>
        /// Returns the transaction's own id when it parses as a long, otherwise the value from
        /// GenerateTimestamp. An empty id is replaced by that timestamp, so later calls on the same
        /// transaction return the same number; an id that does not parse is logged and left as it
        /// is.
        /// </summary>
        public static long GetUSATTransactionID(this TransactionDto transaction)
        {
            long transactionIdAsLong = transaction.GenerateTimestamp();

            if (!String.IsNullOrEmpty(transaction.TransactionId))
            {
                long parsedTransactionId;
                if (!long.TryParse(transaction.TransactionId, out parsedTransactionId))
                    logger.Error("GetUSATTransactionID: Failure to read populated transactionId:" + transaction.TransactionId + " - defaulting to current Timestamp");
                else
                    transactionIdAsLong = parsedTransactionId;
            }
            else
            {
                transaction.TransactionId = transactionIdAsLong.ToString();
            }

            return transactionIdAsLong;
        }

        /// <summary>
        /// Splits on newlines, then on equals signs, keeping only pieces with exactly one equals
        /// sign; for example "a=1\nb=2\nc" yields a to 1 and b to 2. A value that contains another
        /// equals sign is dropped, and a key that appears twice makes ToDictionary throw.
        /// </summary>
        public static Dictionary<string, string> USATAttributesToDictionary(this string attributes)
        {
            return attributes
                .Split('\n')
                .Select(x => x.Split('='))
                .Where(x => x.Length == 2)
                .ToDictionary(x => x.First(), x => x.Last());
        }

        /// <summary>
        /// Returns null when the string cannot be read as a USATCardToken, including null input,
        /// because the exception is caught and logged.
        /// </summary>
        public static USATCardToken ToUSATCardToken(this string tokenData)
        {
            USATCardToken cardToken = null;

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(USATCardToken));
                using (XmlReader reader = XmlReader.Create(new StringReader(tokenData)))
                {
                    cardToken = (USATCardToken)serializer.Deserialize(reader);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "An unhandled exception has occurred while attempting to Load USATCardToken from string");
            }

            return cardToken;
        }

        /// <summary>
        /// The XML declaration is omitted so the text can sit inside other content; on failure the
        /// error is logged and whatever the writer holds, possibly empty or partial, is returned.
        /// The ToXml overloads below work the same way for their own types.
        /// </summary>
        public static string ToXml(this EC2AuthResponse response)
        {
            StringWriter stringWriter = new StringWriter();

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(EC2AuthResponse));
                using (XmlWriter xmlWriter = XmlWriter.Create(stringWriter, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    serializer.Serialize(xmlWriter, response);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "An unhandled exception has occurred while attempting to save USAT Eport Connect response to XML");
            }

            return stringWriter.ToString();
        }

        public static string ToXml(this EC2Response response)
        {
            StringWriter stringWriter = new StringWriter();

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(EC2Response));
                using (XmlWriter xmlWriter = XmlWriter.Create(stringWriter, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    serializer.Serialize(xmlWriter, response);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "An unhandled exception has occurred while attempting to save USAT Eport Connect response to XML");
            }

            return stringWriter.ToString();
        }

        public static string ToXml(this EC2TokenResponse response)
        {
            StringWriter stringWriter = new StringWriter();

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(EC2TokenResponse));
                using (XmlWriter xmlWriter = XmlWriter.Create(stringWriter, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    serializer.Serialize(xmlWriter, response);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "An unhandled exception has occurred while attempting to save USAT Eport Connect response to XML");
            }

            return stringWriter.ToString();
        }

        /// <summary>
        /// Output from this method can be read back by ToUSATCardToken.
        /// </summary>
        public static string ToXml(this USATCardToken cardToken)
        {
            StringWriter stringWriter = new StringWriter();

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(USATCardToken));
                using (XmlWriter xmlWriter = XmlWriter.Create(stringWriter, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    serializer.Serialize(xmlWriter, cardToken);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "An unhandled exception has occurred while attempting to save USAT Card Token Data to XML");
            }

            return stringWriter.ToString();
        }

        public static string ToXml(this EC2CardInfo response)
        {
            StringWriter stringWriter = new StringWriter();

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(EC2CardInfo));
                using (XmlWriter xmlWriter = XmlWriter.Create(stringWriter, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    serializer.Serialize(xmlWriter, response);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "An unhandled exception has occurred while attempting to save USAT Eport Connect response to XML");
            }

            return stringWriter.ToString();
        }

        /// <summary>
        /// Turns a whole number of cents into a decimal amount, for example 1235 into 12.35.
        /// </summary>
        public static decimal ToCurrency(this long value)
        {
            return (decimal)value / 100;
        }

        /// <summary>
        /// Turns a decimal amount into cents, with halves rounded away from zero: 12.345 becomes
        /// 1234.5 and then 1235, and -12.345 becomes -1235.
        /// </summary>
        public static long ToIntegerCurrency(this decimal value)
        {
            return (int)Math.Round(100 * value, MidpointRounding.AwayFromZero);
        }
    }
}
