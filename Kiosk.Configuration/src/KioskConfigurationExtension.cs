/*
 * Moves kiosk configuration between an XML file, a list of named string settings and the database,
 * and exposes it as typed properties. LoadFromFile is a one-time migration: it deserializes the
 * file, fills the values the file left out, saves everything to the database and then renames the
 * file to a backup. LoadFromDB merges in-memory settings with database rows and then calls
 * LoadConfigProperties, which parses each named string into a typed property with a fallback.
 * SetConfigProperties is the reverse mapping, and Save runs it before SaveToDB so the database
 * receives the current typed values. The Settings list is the shared state: typed values reach the
 * database only through SetConfigProperties, and database values reach typed properties only
 * through LoadConfigProperties. Most entry points log and swallow exceptions, and every converter
 * returns its default on empty or unparsable text.
 */
using Kiosk.Database;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace Kiosk.Configuration
{
    /// <summary>
    /// Holds no per-instance state: each method works on the KioskConfiguration or Setting passed
    /// to it, and the only static state is the logger and the file location.
    /// </summary>
    public static class KioskConfigurationExtension
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// This is a relative folder, so it resolves against the process's current working
        /// directory, not the executable's folder.
        /// </summary>
        private static readonly string configFilePath = "Config";

        /// <summary>
        /// The file name joined to the folder gives the path that is read, and the same path with
        /// ".bak" appended is the backup target.
        /// </summary>
        private static string configFile = "Kiosk.config";

        /// <summary>
        /// Callers must use the returned object, because a successful read replaces the passed-in
        /// instance with a newly deserialized one. When no file exists, the argument is returned
        /// untouched.
        /// </summary>
        public static KioskConfiguration LoadFromFile(this KioskConfiguration config)
        {
            try
            {
                if (File.Exists($"{configFilePath}/{configFile}"))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(KioskConfiguration));
                    // FileShare.ReadWrite lets the read succeed even while another process holds
                    // the file open for writing.
                    using (FileStream fs = new FileStream($"{configFilePath}/{configFile}", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // Skipping comments keeps the XML comment nodes out of the reader, so the
                        // serializer sees only elements and attributes.
                        using (XmlReader xr = XmlReader.Create(fs, new XmlReaderSettings() { IgnoreComments = true }))
                        {
                            // From here on, config is the deserialized instance. If a later step
                            // throws, the catch still returns this instance, not the original
                            // argument.
                            config = (KioskConfiguration)serializer.Deserialize(xr);
                        }
                    }

                    // Under the XmlSerializer convention, each XxxSpecified flag is false when the
                    // element was absent from the file. These blocks therefore supply defaults
                    // only for missing elements and leave any value present in the file as it is.
                    if (!config.CancelationAudioAlertSpecified)
                    {
                        config.CancelationAudioAlert = true;
                    }

                    if (!config.CreditHandlerMaxLifetimeSpecified)
                    {
                        config.CreditHandlerMaxLifetime = 30;
                    }

                    if (!config.CreditHandlerMaxNumberOfAttemptsSpecified)
                    {
                        // These fallbacks apply only to values read from the file.
                        // LoadConfigProperties has its own separate defaults, so changing a number
                        // here does not change what is used when the same key is empty in the
                        // database (for this key it uses 100).
                        config.CreditHandlerMaxNumberOfAttempts = 3000;
                    }

                    if (!config.CreditHandlerRetryIntervalSecondsSpecified)
                    {
                        config.CreditHandlerRetryIntervalSeconds = 300;
                    }

                    if (!config.CreditHandlerTransactionTimeoutSecondsSpecified)
                    {
                        config.CreditHandlerTransactionTimeoutSeconds = 30;
                    }

                    if (!config.CameraEnabledSpecified)
                    {
                        config.CameraEnabled = true;
                    }

                    if (!config.DisplayReceiptTimeoutSpecified)
                    {
                        config.DisplayReceiptTimeout = 5;
                    }

                    if (!config.ScreenSaverTimeoutSpecified)
                    {
                        config.ScreenSaverTimeout = 180;
                    }

                    if (!config.SessionTimeoutSpecified)
                    {
                        config.SessionTimeout = 120;
                    }

                    if (!config.OutOfServiceLockEnabledSpecified)
                    {
                        config.OutOfServiceLockEnabled = false;
                    }

                    if (!config.ProductSearchEnabledSpecified)
                    {
                        config.ProductSearchEnabled = true;
                    }

                    if (!config.MultiLanguageEnabledSpecified)
                    {
                        config.MultiLanguageEnabled = false;
                    }

                    if (!config.CameraHeightSpecified)
                    {
                        config.CameraHeight = 360;
                    }

                    if (!config.CameraWidthSpecified)
                    {
                        config.CameraWidth = 640;
                    }

                    if (!config.TemperatureLogIntervalSpecified)
                    {
                        config.TemperatureLogInterval = 15;
                    }

                    if (!config.MiddlewareSendCollectionsSpecified)
                    {
                        config.MiddlewareSendCollections = 120;
                    }

                    if (!config.MiddlewareSendHeartbeatSpecified)
                    {
                        config.MiddlewareSendHeartbeat = 150;
                    }

                    if (!config.MiddlewareSendMessagesSpecified)
                    {
                        config.MiddlewareSendMessages = 30;
                    }

                    if (!config.MiddlewareSendReloadsSpecified)
                    {
                        config.MiddlewareSendReloads = 120;
                    }

                    if (!config.MiddlewareSendSalesSpecified)
                    {
                        config.MiddlewareSendSales = 30;
                    }

                    if (!config.MiddlewareUpdateLocationSpecified)
                    {
                        config.MiddlewareUpdateLocation = 1800;
                    }

                    if (!config.MiddlewareUpdateProductsSpecified)
                    {
                        config.MiddlewareUpdateProducts = 3600;
                    }

                    if (!config.MiddlewareUpdatePromotionsSpecified)
                    {
                        config.MiddlewareUpdatePromotions = 3600;
                    }

                    // The advertisements interval is never read from the file. It always copies
                    // the promotions interval, after that interval has received its own default.
                    config.MiddlewareUpdateAdvertisements = config.MiddlewareUpdatePromotions;

                    // A non-empty URI has each "kiosk" substring replaced by "equipment-api", and
                    // then "equipment-api-v1" is collapsed to "equipment-api". The replacements
                    // are case-sensitive. Trace: a host "kiosk-v1.x" becomes "equipment-api-v1.x"
                    // and then "equipment-api.x". A null or empty URI takes the built-in default.
                    config.MiddlewareUri = !string.IsNullOrEmpty(config.MiddlewareUri) ? config.MiddlewareUri.Replace("kiosk", "equipment-api").Replace("equipment-api-v1", "equipment-api") : config.MiddlewareUri = "https://equipment-api.example";

                    // The port is assigned without any condition, so whatever the file held for it
                    // is replaced. The passwords are filled only when the file left them empty.
                    config.UdpMessagePort = 5001;

                    // The fallback here is the same as the one LoadConfigProperties uses for this
                    // key, so both load paths agree.
                    if (string.IsNullOrEmpty(config.AdminPassword))
                    {
                        config.AdminPassword = "12345";
                    }

                    if (string.IsNullOrEmpty(config.Password))
                    {
                        config.Password = "8700";
                    }

                    // Save copies the typed properties into Settings and writes them to the
                    // database. If it fails, the method returns before the rename, so the file
                    // stays in place and the next call tries the whole migration again.
                    if (!config.Save())
                    {
                        return config;
                    }

                    // The old backup is deleted first because FileInfo.MoveTo throws when the
                    // destination already exists.
                    string backupPath = $"{configFilePath}/{configFile}.bak";
                    if (File.Exists(backupPath))
                    {
                        File.Delete(backupPath);
                    }

                    // After the rename, File.Exists is false on every later call until a new file
                    // appears, so the migration runs once per file.
                    new FileInfo($"{configFilePath}/{configFile}").MoveTo(backupPath);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a malformed file, ends up here and is logged only. The
                // caller gets whatever config held at that moment.
                logger.Error(ex, "An unhandled exception has occurred while trying to read Kiosk Configuration");
            }

            return config;
        }

        /// <summary>
        /// Database values win over in-memory ones. Names that exist only in memory are inserted
        /// with their in-memory value, and names that exist only in the database are added. The typed properties are then rebuilt from the merged
        /// Settings.
        /// </summary>
        public static KioskConfiguration LoadFromDB(this KioskConfiguration config)
        {
            // Exceptions are caught so that the typed properties are still rebuilt below, from
            // whatever merge state Settings reached before the failure.
            try
            {
                using (EfDbContext context = new EfDbContext())
                {
                    // All rows are loaded at once, and each in-memory name below is matched
                    // against this list by exact, case-sensitive string equality.
                    List<Setting> settingsFromDB = context.Settings.Select(x => x).ToList();

                    foreach (Setting setting in config.Settings)
                    {
                        Setting settingFromDB = settingsFromDB.Where(x => x.Name == setting.Name).FirstOrDefault();
                        if (settingFromDB == null)
                        {
                            // The in-memory Setting instance itself is added to the context, so EF
                            // tracks that object, and SaveChanges inserts it with its current
                            // field values.
                            context.Settings.Add(setting);
                        }
                        else if (settingFromDB.Value != setting.Value)
                        {
                            // The database value overwrites the in-memory one. Only the in-memory
                            // object changes here, so the database row itself is not modified.
                            setting.Value = settingFromDB.Value;
                        }
                    }

                    // Rows that exist only in the database are taken too.
                    config.Settings.AddRange(settingsFromDB.Where(x => !config.Settings.Any(y => y.Name == x.Name)));

                    // This persists the insertions made in the loop. Values copied from the
                    // database need no write.
                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An exception was thrown while attempting to load a configuration from the database");
            }

            // Runs after the merge, and after any failure, so the typed properties always reflect
            // the current Settings list. A missing key falls back to its default.
            config.LoadConfigProperties();

            return config;
        }

        /// <summary>
        /// Every key follows one rule: a missing or empty value gives the default and logs a
        /// warning, while text that does not parse gives the default without a warning. Keys must
        /// match those written by SetConfigProperties exactly, or a saved value will never be read
        /// back.
        /// </summary>
        public static void LoadConfigProperties(this KioskConfiguration config)
        {
            // Used only to build a Name when none is stored.
            Random r = new Random();

            config.CreditHandlerAllowCashCheckout = config.GetSetting("CreditHandler.AllowCashCheckout").ToBool(false);
            config.CreditHandlerCashCheckoutZeroChange = config.GetSetting("CreditHandler.CashCheckoutZeroChange").ToBool(true);
            config.CancelationAudioAlert = config.GetSetting("CreditHandler.CancelationAudioAlert").ToBool(true);
            // The reload amounts stay one raw comma-separated string. Nothing here splits or
            // validates them.
            config.CreditHandlerCCReloadAmounts = config.GetSetting("CreditHandler.CreditHandlerCCReloadAmounts").DefaultString("10,25,50");
            config.CreditHandlerClient = config.GetSetting("CreditHandler.Client").ToEnum(creditHandlerClientTypes.Demo);
            // ToByte accepts only 0 to 255, so a stored "300" fails to parse and gives 30.
            config.CreditHandlerMaxLifetime = config.GetSetting("CreditHandler.MaxLifetime").ToByte(30);
            config.CreditHandlerMaxNumberOfAttempts = config.GetSetting("CreditHandler.MaxNumberOfAttempts").ToUShort(100);
            config.CreditHandlerOfflineCreditCardSales = config.GetSetting("CreditHandler.OfflineCreditCardSales").ToBool(false);
            config.CreditHandlerOfflineSales = config.GetSetting("CreditHandler.OfflineSales").ToBool(false);
            config.CreditHandlerOfflineSalesDefaultBalance = config.GetSetting("CreditHandler.OfflineSalesDefaultBalance").ToDecimal(0);
            config.CreditHandlerRetryIntervalSeconds = config.GetSetting("CreditHandler.RetryIntervalSeconds").ToUInt(300);
            config.SuccessAudioAlert = config.GetSetting("CreditHandler.SuccessAudioAlert").ToBool(false);
            config.CreditHandlerTransactionTimeoutSeconds = config.GetSetting("CreditHandler.TransactionTimeoutSeconds").ToByte(30);

            // This group of retry, attempt and piggyback counts goes through ToUShort, so each is
            // limited to 0 to 65535.
            config.LynkRetryInterval = config.GetSetting("CreditHandler.Lynk.RetryInterval").ToUShort(90);
            config.LynkMaxNumberAttempts = config.GetSetting("CreditHandler.Lynk.MaxNumberAttempts").ToUShort(3);
            config.LynkMaxNumberPiggybackAttempts = config.GetSetting("CreditHandler.Lynk.MaxNumberPiggybackAttempts").ToUShort(3);

            config.NayaxTerminalTimeout = config.GetSetting("Devices.NayaxTerminalTimeout").ToUShort(30);
            config.NayaxTerminalSessionTimeout = config.GetSetting("Devices.NayaxTerminalSessionTimeout").ToUShort(15);
            // The username, password and token for this block are plain strings from Settings.
            // Empty values come back as the given defaults.
            config.NayaxLynxUrl = config.GetSetting("CreditHandler.NayaxLynx.Url").DefaultString("https://lynx.nayax.com/Operational/v1");
            config.NayaxLynxUsername = config.GetSetting("CreditHandler.NayaxLynx.Username").DefaultString(string.Empty);
            config.NayaxLynxPassword = config.GetSetting("CreditHandler.NayaxLynx.Password").DefaultString(string.Empty);
            config.NayaxLynxTokenId = config.GetSetting("CreditHandler.NayaxLynx.TokenId").DefaultString("EVRALOR");

            config.OneCardDevKey = config.GetSetting("CreditHandler.OneCard.DevKey").DefaultString("YOUR_ONECARD_DEV_KEY");
            config.OneCardOriginId = config.GetSetting("CreditHandler.OneCard.OriginId").DefaultString("YOUR_ONECARD_ORIGIN_ID");
            config.OneCardOperatorId = config.GetSetting("CreditHandler.OneCard.OperatorId").DefaultString(string.Empty);
            config.OneCardPin = config.GetSetting("CreditHandler.OneCard.Pin").DefaultString(string.Empty);
            config.OneCardTerminalId = config.GetSetting("CreditHandler.OneCard.TerminalId").DefaultString(string.Empty);
            config.OneCardUrl = config.GetSetting("CreditHandler.OneCard.Url").DefaultString("https://onecard.example/api/");

            config.BarcodeScanner = config.GetSetting("Devices.BarcodeScanner").ToEnum(barcodeScannerTypes.None);
            config.BarcodeScannerPlaySound = config.GetSetting("Devices.BarcodeScannerPlaySound").ToBool(true);
            config.BillValidatorReader = config.GetSetting("Devices.BillValidatorReader").ToEnum(billValidatorTypes.None);
            config.BillValidatorPort = config.GetSetting("Devices.BillValidatorPort").DefaultString(string.Empty);
            config.CameraHeight = config.GetSetting("Devices.CameraHeight").ToUShort(360);
            config.CameraSnapshotPath = config.GetSetting("CameraSnapshotPath").DefaultString(@"C:\KioskSnapshots");
            config.CameraSnapshotUpload = config.GetSetting("CameraSnapshotUpload").ToBool(false);
            config.CameraWidth = config.GetSetting("Devices.CameraWidth").ToUShort(640);
            config.CastlesTerminal = config.GetSetting("Devices.CastlesTerminal").ToEnum(castlesTerminalTypes.None);
            config.DoorSwitch = config.GetSetting("Devices.DoorSwitch").ToEnum(doorSwitchTypes.None);
            // The comparison threshold is kept as a string, unlike the timeout on the next line,
            // which is parsed as an int.
            config.DP4500ComparisonThreshold = config.GetSetting("Devices.DP4500ComparisonThreshold").DefaultString("100000");
            config.DP4500TimeoutMilleseconds = config.GetSetting("Devices.DP4500TimeoutMilliseconds").ToInt(7000);
            config.FingerprintScanner = config.GetSetting("Devices.FingerprintScanner").ToEnum(fingerprintScannerTypes.None);
            config.MagneticStripeReader = config.GetSetting("Devices.MagneticStripeReader").ToEnum(magneticStripeReaderTypes.None);
            config.NayaxTerminal = config.GetSetting("Devices.NayaxTerminal").ToEnum(nayaxTerminalTypes.None);
            config.NayaxTerminalPort = config.GetSetting("Devices.NayaxTerminalPort").DefaultString(string.Empty);
            config.SensorBoard = config.GetSetting("Devices.SensorBoard").ToEnum(sensorBoardTypes.None);
            config.TemperatureLogInterval = config.GetSetting("TemperatureLogInterval").ToUShort(15);
            config.UPT1000Port = config.GetSetting("Devices.UPT1000Port").DefaultString(string.Empty);

            config.DisplayReceiptOptional = config.GetSetting("DisplayReceiptOptional").ToBool(true);
            config.DisplayReceiptTimeout = config.GetSetting("DisplayReceiptTimeout").ToUShort(5);
            config.OutOfServiceLockEnabled = config.GetSetting("OutOfServiceLockEnabled").ToBool(false);
            config.MultiLanguageEnabled = config.GetSetting("MultiLanguageEnabled").ToBool(false);
            config.CameraEnabled = config.GetSetting("CameraEnabled").ToBool(true);
            config.ProductSearchEnabled = config.GetSetting("ProductSearchEnabled").ToBool(true);
            // When Name is empty, a new value is built from a fixed prefix, today's date as
            // yyyyMMdd and r.Next(9999), which is 0 to 9998. For example, on 2024-03-05 with a
            // draw of 42 the suffix is "2024030542". The name changes on every load until it is
            // saved.
            config.Name = config.GetSetting("Name").DefaultString($"EVTAVAN{DateTime.Now.ToString("yyyyMMdd")}{r.Next(9999)}");
            config.ScreenSaverTimeout = config.GetSetting("ScreenSaverTimeout").ToUShort(180);
            config.SessionTimeout = config.GetSetting("SessionTimeout").ToUShort(120);
            // The password fallbacks match those applied in LoadFromFile, so both load paths agree
            // when the value is empty.
            config.Password = config.GetSetting("Password").DefaultString("8700");
            config.AdminPassword = config.GetSetting("AdminPassword").DefaultString("12345");
            // decimal.TryParse uses the current culture, which matches the culture-dependent
            // ToString used when SetConfigProperties writes the value back.
            config.ShoppingCartMaxAmount = config.GetSetting("ShoppingCart.MaxAmount").ToDecimal(25m);
            config.ShoppingCartMaxQuantity = config.GetSetting("ShoppingCart.MaxQuantity").ToUShort(0);
            config.Theme = config.GetSetting("Theme").ToEnum(themeTypes.Default);
            config.TieredPricingFee = config.GetSetting("TieredPricing.TieredPricingFee").ToDecimal(0);
            config.TieredPricingType = config.GetSetting("TieredPricing.TieredPricingType").ToEnum(tieredPricingTypes.None);
            config.TieredPricingFeeType = config.GetSetting("TieredPricing.TieredPricingFeeType").ToEnum(tieredPricingFeeTypes.Fixed);

            config.MiddlewareSendCollections = config.GetSetting("Middleware.MiddlewareSendCollections").ToUInt(120);
            config.MiddlewareSendHeartbeat = config.GetSetting("Middleware.MiddlewareSendHeartbeat").ToUInt(150);
            config.MiddlewareSendMessages = config.GetSetting("Middleware.MiddlewareSendMessages").ToUInt(150);
            config.MiddlewareSendReloads = config.GetSetting("Middleware.MiddlewareSendReloads").ToUInt(120);
            config.MiddlewareSendSales = config.GetSetting("Middleware.MiddlewareSendSales").ToUInt(120);
            config.MiddlewareProvisioning = config.GetSetting("Middleware.MiddlewareProvisioning").ToUInt(900);
            config.MiddlewareUpdateConfiguration = config.GetSetting("Middleware.MiddlewareUpdateConfiguration").ToUInt(3600);
            config.MiddlewareUpdateLocation = config.GetSetting("Middleware.MiddlewareUpdateLocation").ToUInt(3600);
            config.MiddlewareUpdateProducts = config.GetSetting("Middleware.MiddlewareUpdateProducts").ToUInt(3600);
            config.MiddlewareUpdateAdvertisements = config.GetSetting("Middleware.MiddlewareUpdateAdvertisements").ToUInt(3600);
            // After the default is applied, the URI is rewritten only when it contains
            // "equipment-api-v2". A URI that contains only "kiosk" or "-v1" passes through
            // unchanged here, unlike in LoadFromFile.
            config.MiddlewareUri = config.GetSetting("Middleware.MiddlewareUri").DefaultString("https://equipment-api.example");
            if (config.MiddlewareUri.Contains("equipment-api-v2"))
            {
                config.MiddlewareUri = config.MiddlewareUri.Replace("equipment-api-v2", "equipment-api").Replace("equipment-api-v1", "equipment-api").Replace("kiosk", "equipment-api");
            }

            config.MiddlewareApiKey = config.GetSetting("Middleware.MiddlewareApiKey").DefaultString(string.Empty);
            config.MiddlewareProvisioning = config.GetSetting("Middleware.MiddlewareProvisioning").ToUInt(3600);

            // The database value is used here. LoadFromFile's fixed assignment affects only what
            // is saved during the migration.
            config.UdpMessagePort = config.GetSetting("UdpMessage.Port").ToUInt(5001);
            config.UdpMessageSubnetAddress = config.GetSetting("UdpMessage.SubnetAddress").DefaultString(string.Empty);

            config.TemperatureMonitors = new temperatureMonitorType[0];
            List<temperatureMonitorType> temperatureMonitors = new List<temperatureMonitorType>();
            // Exactly five monitors with Ids "1" to "5" are always built, whatever is stored. A
            // monitor with no keys gets empty Areas and zeros for Max, Offset and Shutdown.
            for (int i = 1; i < 6; i++)
            {
                temperatureMonitors.Add(new temperatureMonitorType
                {
                    Id = i.ToString(),
                    Areas = config.GetSetting($"TempMonitor.{i}.Areas").DefaultString(string.Empty),
                    Max = config.GetSetting($"TempMonitor.{i}.Max").ToDecimal(0),
                    Offset = config.GetSetting($"TempMonitor.{i}.Offset").ToDecimal(0),
                    Shutdown = config.GetSetting($"TempMonitor.{i}.Shutdown").ToByte(0)
                });
            }
            // The array is replaced in full, so monitors added to TemperatureMonitors outside
            // Settings are discarded on each reload.
            config.TemperatureMonitors = temperatureMonitors.ToArray();
        }

        /// <summary>
        /// Writes every typed property into Settings through UpsertSetting, which is the inverse of
        /// LoadConfigProperties. Save and Compare call it first so that Settings matches the
        /// properties.
        /// </summary>
        public static void SetConfigProperties(this KioskConfiguration config)
        {
            // Booleans are written as "True" or "False", which ToBool reads back
            // case-insensitively.
            config.UpsertSetting("CreditHandler.AllowCashCheckout", config.CreditHandlerAllowCashCheckout ? "True" : "False");
            config.UpsertSetting("CreditHandler.CashCheckoutZeroChange", config.CreditHandlerCashCheckoutZeroChange ? "True" : "False");
            config.UpsertSetting("CreditHandler.CancelationAudioAlert", config.CancelationAudioAlert ? "True" : "False");
            config.UpsertSetting("CreditHandler.CreditHandlerCCReloadAmounts", config.CreditHandlerCCReloadAmounts);
            // Enum values are written by name through ToString, which is the form ToEnum accepts,
            // because Enum.IsDefined with a string matches names only.
            config.UpsertSetting("CreditHandler.Client", config.CreditHandlerClient.ToString());
            config.UpsertSetting("CreditHandler.MaxLifetime", config.CreditHandlerMaxLifetime.ToString());
            config.UpsertSetting("CreditHandler.MaxNumberOfAttempts", config.CreditHandlerMaxNumberOfAttempts.ToString());
            config.UpsertSetting("CreditHandler.OfflineCreditCardSales", config.CreditHandlerOfflineCreditCardSales ? "True" : "False");
            config.UpsertSetting("CreditHandler.OfflineSales", config.CreditHandlerOfflineSales ? "True" : "False");
            // Numbers use culture-dependent ToString, so a value written under one culture may
            // fail TryParse under another and fall back to its default.
            config.UpsertSetting("CreditHandler.OfflineSalesDefaultBalance", config.CreditHandlerOfflineSalesDefaultBalance.ToString());
            config.UpsertSetting("CreditHandler.RetryIntervalSeconds", config.CreditHandlerRetryIntervalSeconds.ToString());
            config.UpsertSetting("CreditHandler.SuccessAudioAlert", config.SuccessAudioAlert ? "True" : "False");
            config.UpsertSetting("CreditHandler.TransactionTimeoutSeconds", config.CreditHandlerTransactionTimeoutSeconds.ToString());

            config.UpsertSetting("CreditHandler.Lynk.RetryInterval", config.LynkRetryInterval.ToString());
            config.UpsertSetting("CreditHandler.Lynk.MaxNumberAttempts", config.LynkMaxNumberAttempts.ToString());
            config.UpsertSetting("CreditHandler.Lynk.MaxNumberPiggybackAttempts", config.LynkMaxNumberPiggybackAttempts.ToString());

            config.UpsertSetting("CreditHandler.NayaxLynx.Url", config.NayaxLynxUrl);
            config.UpsertSetting("CreditHandler.NayaxLynx.Username", config.NayaxLynxUsername);
            config.UpsertSetting("CreditHandler.NayaxLynx.Password", config.NayaxLynxPassword);
            config.UpsertSetting("CreditHandler.NayaxLynx.TokenId", config.NayaxLynxTokenId);

            config.UpsertSetting("CreditHandler.OneCard.DevKey", config.OneCardDevKey);
            config.UpsertSetting("CreditHandler.OneCard.OriginId", config.OneCardOriginId);
            config.UpsertSetting("CreditHandler.OneCard.OperatorId", config.OneCardOperatorId);
            config.UpsertSetting("CreditHandler.OneCard.Pin", config.OneCardPin);
            config.UpsertSetting("CreditHandler.OneCard.TerminalId", config.OneCardTerminalId);
            config.UpsertSetting("CreditHandler.OneCard.Url", config.OneCardUrl);

            config.UpsertSetting("Devices.BarcodeScanner", config.BarcodeScanner.ToString());
            config.UpsertSetting("Devices.BarcodeScannerPlaySound", config.BarcodeScannerPlaySound ? "True" : "False");
            config.UpsertSetting("Devices.BillValidatorReader", config.BillValidatorReader.ToString());
            config.UpsertSetting("Devices.BillValidatorPort", config.BillValidatorPort);
            config.UpsertSetting("Devices.CameraHeight", config.CameraHeight.ToString());
            config.UpsertSetting("CameraSnapshotPath", config.CameraSnapshotPath);
            config.UpsertSetting("CameraSnapshotUpload", config.CameraSnapshotUpload ? "True" : "False");
            config.UpsertSetting("Devices.CameraWidth", config.CameraWidth.ToString());
            config.UpsertSetting("Devices.CastlesTerminal", config.CastlesTerminal.ToString());
            config.UpsertSetting("Devices.DoorSwitch", config.DoorSwitch.ToString());
            config.UpsertSetting("Devices.DP4500ComparisonThreshold", config.DP4500ComparisonThreshold);
            config.UpsertSetting("Devices.DP4500TimeoutMilliseconds", config.DP4500TimeoutMilleseconds.ToString());
            config.UpsertSetting("Devices.FingerprintScanner", config.FingerprintScanner.ToString());
            config.UpsertSetting("Devices.MagneticStripeReader", config.MagneticStripeReader.ToString());
            config.UpsertSetting("Devices.NayaxTerminal", config.NayaxTerminal.ToString());
            config.UpsertSetting("Devices.NayaxTerminalPort", config.NayaxTerminalPort);
            config.UpsertSetting("Devices.NayaxTerminalTimeout", config.NayaxTerminalTimeout.ToString());
            config.UpsertSetting("Devices.NayaxTerminalSessionTimeout", config.NayaxTerminalSessionTimeout.ToString());
            config.UpsertSetting("Devices.SensorBoard", config.SensorBoard.ToString());
            config.UpsertSetting("TemperatureLogInterval", config.TemperatureLogInterval.ToString());
            config.UpsertSetting("Devices.UPT1000Port", config.UPT1000Port);

            config.UpsertSetting("DisplayReceiptOptional", config.DisplayReceiptOptional ? "True" : "False");
            config.UpsertSetting("DisplayReceiptTimeout", config.DisplayReceiptTimeout.ToString());
            config.UpsertSetting("OutOfServiceLockEnabled", config.OutOfServiceLockEnabled ? "True" : "False");
            config.UpsertSetting("MultiLanguageEnabled", config.MultiLanguageEnabled ? "True" : "False");
            config.UpsertSetting("CameraEnabled", config.CameraEnabled ? "True" : "False");
            config.UpsertSetting("ProductSearchEnabled", config.ProductSearchEnabled ? "True" : "False");
            config.UpsertSetting("Name", config.Name);
            config.UpsertSetting("ScreenSaverTimeout", config.ScreenSaverTimeout.ToString());
            config.UpsertSetting("SessionTimeout", config.SessionTimeout.ToString());
            config.UpsertSetting("Password", config.Password);
            config.UpsertSetting("AdminPassword", config.AdminPassword);
            config.UpsertSetting("ShoppingCart.MaxAmount", config.ShoppingCartMaxAmount.ToString());
            config.UpsertSetting("ShoppingCart.MaxQuantity", config.ShoppingCartMaxQuantity.ToString());
            config.UpsertSetting("Theme", config.Theme.ToString());
            config.UpsertSetting("TieredPricing.TieredPricingFee", config.TieredPricingFee.ToString());
            config.UpsertSetting("TieredPricing.TieredPricingType", config.TieredPricingType.ToString());
            config.UpsertSetting("TieredPricing.TieredPricingFeeType", config.TieredPricingFeeType.ToString());

            config.UpsertSetting("Middleware.MiddlewareSendCollections", config.MiddlewareSendCollections.ToString());
            config.UpsertSetting("Middleware.MiddlewareSendHeartbeat", config.MiddlewareSendHeartbeat.ToString());
            config.UpsertSetting("Middleware.MiddlewareSendMessages", config.MiddlewareSendMessages.ToString());
            config.UpsertSetting("Middleware.MiddlewareSendReloads", config.MiddlewareSendReloads.ToString());
            config.UpsertSetting("Middleware.MiddlewareSendSales", config.MiddlewareSendSales.ToString());
            config.UpsertSetting("Middleware.MiddlewareUpdateConfiguration", config.MiddlewareUpdateConfiguration.ToString());
            config.UpsertSetting("Middleware.MiddlewareUpdateLocation", config.MiddlewareUpdateLocation.ToString());
            config.UpsertSetting("Middleware.MiddlewareUpdateProducts", config.MiddlewareUpdateProducts.ToString());
            config.UpsertSetting("Middleware.MiddlewareUpdateAdvertisements", config.MiddlewareUpdateAdvertisements.ToString());
            config.UpsertSetting("Middleware.MiddlewareUri", config.MiddlewareUri);
            config.UpsertSetting("Middleware.MiddlewareApiKey", config.MiddlewareApiKey);
            // Provisioning has a single key. LoadConfigProperties reads it twice with different
            // fallbacks, and the second read determines the property.
            config.UpsertSetting("Middleware.MiddlewareProvisioning", config.MiddlewareProvisioning.ToString());

            config.UpsertSetting("UdpMessage.Port", config.UdpMessagePort.ToString());
            config.UpsertSetting("UdpMessage.SubnetAddress", config.UdpMessageSubnetAddress);

            // Keys are numbered from 1 to match the Ids that LoadConfigProperties builds. Entries
            // past the fifth are written but are never read back by that method.
            if (config.TemperatureMonitors != null && config.TemperatureMonitors.Any())
            {
                for (int i = 0; i < config.TemperatureMonitors.Length; i++)
                {
                    config.UpsertSetting($"TempMonitor.{i + 1}.Areas", config.TemperatureMonitors[i].Areas);
                    config.UpsertSetting($"TempMonitor.{i + 1}.Max", config.TemperatureMonitors[i].Max.ToString());
                    config.UpsertSetting($"TempMonitor.{i + 1}.Offset", config.TemperatureMonitors[i].Offset.ToString());
                    config.UpsertSetting($"TempMonitor.{i + 1}.Shutdown", config.TemperatureMonitors[i].Shutdown.ToString());
                }
            }
        }

        /// <summary>
        /// This returns false when either step throws inside this method. SaveToDB catches its own
        /// errors and reports them through its return value, which this method returns.
        /// </summary>
        public static bool Save(this KioskConfiguration config)
        {
            bool success = false;

            try
            {
                // The order matters: without this refresh, SaveToDB would write the Settings
                // values from the last load and ignore any later edits to typed properties.
                config.SetConfigProperties();

                success = config.SaveToDB();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An exception was thrown while attempting to save config to the database");
            }

            return success;
        }

        /// <summary>
        /// Pushes the Settings list into the database and returns true only after SaveChanges
        /// succeeds. It does not update typed properties or rebuild Settings from them.
        /// </summary>
        public static bool SaveToDB(this KioskConfiguration config)
        {
            bool success = false;

            try
            {
                using (EfDbContext context = new EfDbContext())
                {
                    List<Setting> settingsFromDB = context.Settings.ToList();

                    foreach (Setting setting in config.Settings)
                    {
                        // Names are matched by exact string equality against the list read from
                        // the database.
                        Setting settingFromDB = settingsFromDB.Where(x => x.Name == setting.Name).FirstOrDefault();
                        if (settingFromDB == null)
                        {
                            // A new row is built instead of attaching the in-memory object, and it
                            // is marked LocalOnly. A null value is stored as empty text.
                            settingFromDB = new Setting
                            {
                                LocalOnly = true,
                                Name = setting.Name,
                                Value = setting.Value ?? string.Empty,
                                LastModified = DateTime.Now
                            };
                            context.Settings.Add(settingFromDB);
                        }
                        else if (settingFromDB.Value != setting.Value)
                        {
                            settingFromDB.Value = setting.Value ?? string.Empty;
                            settingFromDB.LastModified = DateTime.Now;
                        }
                    }

                    context.SaveChanges();
                    // Reached only when SaveChanges did not throw. Any exception leaves success
                    // false.
                    success = true;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An exception was thrown while attempting to save config settings to the database");
            }

            return success;
        }

        /// <summary>
        /// Names are exact and case-sensitive, and a null value becomes an empty string. New
        /// entries are marked LocalOnly. Exceptions are logged and not rethrown.
        /// </summary>
        public static void UpsertSetting(this KioskConfiguration config, string name, string value)
        {
            try
            {
                Setting setting = config.Settings.Where(x => x.Name == name).FirstOrDefault();
                if (setting == null)
                {
                    setting = new Setting
                    {
                        LocalOnly = true,
                        Name = name,
                        Value = value ?? string.Empty,
                        LastModified = DateTime.Now
                    };
                    config.Settings.Add(setting);
                }
                else
                {
                    // LastModified is refreshed even when the value did not change, so each call
                    // to SetConfigProperties touches every key it writes.
                    setting.Value = value ?? string.Empty;
                    setting.LastModified = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An exception was thrown while attempting to update the setting " + name);
            }
        }

        /// <summary>
        /// Returns the first Setting with an exact name match. When there is none, it returns a
        /// fresh Setting, never null, so the converters below can dereference the result without a
        /// null check.
        /// </summary>
        public static Setting GetSetting(this KioskConfiguration config, string name)
        {
            Setting setting = null;
            try
            {
                setting = config.Settings.Where(x => x.Name == name).FirstOrDefault();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An exception was thrown while attempting to return the setting for " + name);
            }
            return setting ?? new Setting();
        }

        /// <summary>
        /// Only null or empty counts as missing. A value of spaces is returned as it is.
        /// </summary>
        public static string DefaultString(this Setting setting, string defaultValue)
        {
            if (string.IsNullOrEmpty(setting.Value))
            {
                logger.Warn(setting.Name + " was NULL - using default value");
                return defaultValue;
            }
            return setting.Value;
        }

        public static bool ToBool(this Setting setting, bool defaultValue)
        {
            if (string.IsNullOrEmpty(setting.Value))
            {
                logger.Warn($"{setting.Name} was NULL - using default value of {defaultValue}");
                return defaultValue;
            }

            // Comparison is case-insensitive, so "true", "TRUE" and "True" all match.
            if (setting.Value.ToUpper() == "TRUE")
            {
                return true;
            }
            else if (setting.Value.ToUpper() == "FALSE")
            {
                return false;
            }

            // Any other text, such as "1" or "yes", silently gives the default, with no warning
            // logged.
            return defaultValue;
        }

        public static TEnum ToEnum<TEnum>(this Setting setting, TEnum defaultValue)
        {
            if (string.IsNullOrEmpty(setting.Value))
            {
                logger.Warn($"{setting.Name} was NULL - using default value of {defaultValue}");
                return defaultValue;
            }

            // Enum.IsDefined with a string checks names exactly and case-sensitively. A numeric
            // string like "2" or a lowercase name is not a defined name, so it gives the default,
            // and Enum.Parse below is reached only for names that exist.
            if (!Enum.IsDefined(typeof(TEnum), setting.Value))
            {
                return defaultValue;
            }

            return (TEnum)Enum.Parse(typeof(TEnum), setting.Value);
        }

        public static byte ToByte(this Setting setting, byte defaultValue)
        {
            if (string.IsNullOrEmpty(setting.Value))
            {
                logger.Warn($"{setting.Name} was NULL - using default value of {defaultValue}");
                return defaultValue;
            }

            // Out-of-range text such as "-1" or "256" fails TryParse and gives the default.
            if (byte.TryParse(setting.Value, out byte value))
            {
                return value;
            }
            return defaultValue;
        }

        public static ushort ToUShort(this Setting setting, ushort defaultValue)
        {
            if (string.IsNullOrEmpty(setting.Value))
            {
                logger.Warn($"{setting.Name} was NULL - using default value of {defaultValue}");
                return defaultValue;
            }

            // The same rule applies with the range 0 to 65535, so "70000" gives the default.
            if (ushort.TryParse(setting.Value, out ushort value))
            {
                return value;
            }
            return defaultValue;
        }

        public static uint ToUInt(this Setting setting, uint defaultValue)
        {
            if (string.IsNullOrEmpty(setting.Value))
            {
                logger.Warn($"{setting.Name} was NULL - using default value of {defaultValue}");
                return defaultValue;
            }

            // Negative text fails for uint and gives the default.
            if (uint.TryParse(setting.Value, out uint value))
            {
                return value;
            }
            return defaultValue;
        }

        public static int ToInt(this Setting setting, int defaultValue)
        {
            if (string.IsNullOrEmpty(setting.Value))
            {
                logger.Warn($"{setting.Name} was NULL - using default value of {defaultValue}");
                return defaultValue;
            }

            if (int.TryParse(setting.Value, out int value))
            {
                return value;
            }
            return defaultValue;
        }

        public static decimal ToDecimal(this Setting setting, decimal defaultValue)
        {
            if (string.IsNullOrEmpty(setting.Value))
            {
                logger.Warn($"{setting.Name} was NULL - using default value of {defaultValue}");
                return defaultValue;
            }

            // Parsing follows the current culture's decimal separator, so "1.5" and "1,5" can give
            // different results on different machines.
            if (decimal.TryParse(setting.Value, out decimal value))
            {
                return value;
            }
            return defaultValue;
        }

        /// <summary>
        /// Returns the XmlSerializer form of the whole object without an XML declaration, or null
        /// if serialization throws.
        /// </summary>
        public static string ToXmlString(this KioskConfiguration config)
        {
            string s = null;
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(KioskConfiguration));
                using (StringWriter sw = new StringWriter())
                {
                    // OmitXmlDeclaration keeps the string free of a leading <?xml ...?> line.
                    using (XmlWriter xw = XmlWriter.Create(sw, new XmlWriterSettings() { OmitXmlDeclaration = true }))
                    {
                        serializer.Serialize(xw, config);
                        s = sw.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while attempting to serialize Kiosk Configuration to string");
            }
            return s;
        }

        /// <summary>
        /// Returns false when either argument is null. It refreshes only config's Settings from its
        /// typed properties, so config is modified while configCompare is not. Only names present
        /// in config are checked, and names found only in configCompare are ignored.
        /// </summary>
        public static bool Compare(this KioskConfiguration config, KioskConfiguration configCompare)
        {
            if (config == null || configCompare == null)
            {
                return false;
            }

            config.SetConfigProperties();

            foreach (Setting setting in config.Settings)
            {
                // A name missing from configCompare yields a fresh Setting, so the result is false
                // unless both Value fields are equal.
                Setting s = configCompare.GetSetting(setting.Name);
                // String inequality here is ordinal and case-sensitive, so "True" and "true" count
                // as different.
                if (s.Value != setting.Value)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Maps each monitor's numeric Id to its Offset. A null array throws at the foreach, and
        /// two monitors with the same numeric Id make Dictionary.Add throw.
        /// </summary>
        public static Dictionary<int, decimal?> GetOffsets(this temperatureMonitorType[] temperatureMonitorTypes)
        {
            Dictionary<int, decimal?> offsets = new Dictionary<int, decimal?>();

            foreach (temperatureMonitorType temperatureMonitorType in temperatureMonitorTypes)
            {
                // An Id that is not an integer is skipped, so that monitor has no entry in the
                // result.
                if (int.TryParse(temperatureMonitorType.Id, out int id))
                {
                    offsets.Add(id, temperatureMonitorType.Offset);
                }
            }

            return offsets;
        }
    }
}
