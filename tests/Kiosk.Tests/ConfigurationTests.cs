/*
 * Exercises the kiosk settings store against a test database. Each test builds a
 * ConfigurationService the way startup does, reading Config/Configuration.xml first and the
 * database second, then checks both the typed properties and the raw Setting rows. The tests cover
 * seeding defaults on a fresh database, database rows overriding the file, a one-time import of a
 * legacy Config/Kiosk.config, fallback on unparsable stored values, saving only changed rows, a
 * save/load round trip of every property, and reads and writes by setting name. Row reads a
 * Setting through its own EfDbContext, so it sees only what has been saved.
 */
using System;
using System.IO;
using System.Linq;
using Kiosk.Configuration;
using Kiosk.Database;
using ConfigurationService;
using Xunit;

namespace Kiosk.Tests
{
    public class ConfigurationTests : DatabaseTest
    {
        /// <summary>
        /// The file is loaded before the database so that stored rows override file values, as
        /// TheSettingsFileIsReadAndTheDatabaseWinsOverIt checks.
        /// </summary>
        private static ConfigurationService.ConfigurationService StartConfiguration()
        {
            // As App.Application_Startup does it.
            var configuration = new ConfigurationService.ConfigurationService("KIOSKTEST");
            configuration.LoadFromFile("Config/Configuration.xml");
            configuration.LoadFromDB();
            return configuration;
        }

        /// <summary>
        /// Finds the row by its primary key, the setting name. The context is disposed before
        /// returning, so the entity is plain data, and an unknown name yields null.
        /// </summary>
        private static Setting Row(string name)
        {
            using (var db = new EfDbContext())
            {
                return db.Settings.Find(name);
            }
        }

        [DatabaseFact]
        public void FreshStartCreatesTheTablesAndSeedsTheDefaults()
        {
            var configuration = StartConfiguration();

            // With no stored rows, the defaults are exposed as typed values and also written to
            // the database as strings. For example, SessionTimeout is stored as "120" and Name
            // holds the name passed to the constructor.
            Assert.Equal(creditHandlerClientTypes.Demo, configuration.CreditHandlerClient);
            Assert.Equal("Demo", Row("CreditHandler.Client").Value);
            Assert.Equal("KIOSKTEST", Row("Name").Value);
            Assert.Equal("120", Row("SessionTimeout").Value);
            using (var db = new EfDbContext())
            {
                // Seeding the settings must not create any sale rows.
                Assert.Empty(db.Sales.ToList());
            }
        }

        [DatabaseFact]
        public void TheSettingsFileIsReadAndTheDatabaseWinsOverIt()
        {
            Directory.CreateDirectory("Config");
            // The first file sets a scanner and SessionTimeout 90. This start stores both in the
            // database, and the save adds a Name row.
            File.WriteAllText("Config/Configuration.xml",
                "<Settings><Setting><Name>Devices.BarcodeScanner</Name><Value>mock</Value></Setting>" +
                "<Setting><Name>SessionTimeout</Name><Value>90</Value></Setting></Settings>");
            StartConfiguration().SaveToDB(SettingNames.NAME, "STORED");

            // The rewritten file drops the scanner and asks for 45. The stored values from the
            // first start win: SessionTimeout stays 90, and the scanner stays mock even though the
            // file no longer names it.
            File.WriteAllText("Config/Configuration.xml", "<Settings><Setting><Name>SessionTimeout</Name><Value>45</Value></Setting></Settings>");
            var configuration = StartConfiguration();

            Assert.Equal(barcodeScannerTypes.mock, configuration.BarcodeScanner);
            Assert.Equal(90, configuration.SessionTimeout);
            Assert.Equal("STORED", configuration.Name);
        }

        [DatabaseFact]
        public void TheLegacyFileIsImportedOnceWithItsFixedValues()
        {
            Directory.CreateDirectory("Config");
            // The legacy format uses one element per property instead of Name/Value pairs.
            File.WriteAllText("Config/Kiosk.config",
                "<KioskConfiguration><CreditHandlerClient>Heartland</CreditHandlerClient><SessionTimeout>60</SessionTimeout>" +
                "<UdpMessagePort>7000</UdpMessagePort><Password>1</Password><MiddlewareUri>https://kiosk.example</MiddlewareUri></KioskConfiguration>");

            var configuration = StartConfiguration();

            // Only some legacy values are carried over. The credit handler, timeout and password
            // keep the file's values. The UDP port, middleware URI and admin password get fixed
            // values whatever the file says, and the screen-saver timeout becomes 180.
            Assert.Equal(creditHandlerClientTypes.Heartland, configuration.CreditHandlerClient);
            Assert.Equal(60, configuration.SessionTimeout);
            Assert.Equal(180, configuration.ScreenSaverTimeout);
            Assert.Equal("5001", Row("UdpMessage.Port").Value);
            Assert.Equal("1", Row("Password").Value);
            Assert.Equal("12345", Row("AdminPassword").Value);
            Assert.Equal("https://equipment-api.example", Row("Middleware.MiddlewareUri").Value);
            // After import the legacy file is renamed to .bak, so a later start finds no file to
            // import again.
            Assert.False(File.Exists("Config/Kiosk.config"));
            Assert.True(File.Exists("Config/Kiosk.config.bak"));

            // A value saved after the import survives a restart, so the import is not repeated
            // over it.
            configuration.SaveToDB(SettingNames.CREDITHANDLER_CLIENT, "Nayax");
            Assert.Equal(creditHandlerClientTypes.Nayax, StartConfiguration().CreditHandlerClient);
        }

        [DatabaseFact]
        public void LoadFromDatabaseKeepsDatabaseRowsAndFallsBackOnBadValues()
        {
            StartConfiguration();
            using (var db = new EfDbContext())
            {
                // A row with no counterpart in the file or the defaults must still be loaded.
                db.Settings.Add(new Setting { Name = "CreditHandler.USAT.StoredValueName", Value = "Points", LastModified = DateTime.Now });
                // Unparsable and empty values are stored here to exercise the fallbacks asserted
                // below.
                db.Settings.Find("SessionTimeout").Value = "abc";
                db.Settings.Find("Devices.SensorBoard").Value = "Mock";
                db.Settings.Find("ShoppingCart.MaxAmount").Value = "";
                db.SaveChanges();
            }

            var configuration = StartConfiguration();

            Assert.Equal("Points", configuration.GetSetting("CreditHandler.USAT.StoredValueName").Value);
            // "Mock" parses to the enum member. "abc" and "" fall back to the defaults 120 and 25
            // instead of throwing.
            Assert.Equal(sensorBoardTypes.Mock, configuration.SensorBoard);
            Assert.Equal(120, configuration.SessionTimeout);
            Assert.Equal(25m, configuration.ShoppingCartMaxAmount);
        }

        [DatabaseFact]
        public void SaveWritesOnlyChangedRows()
        {
            var configuration = StartConfiguration();
            DateTime before = Row("Name").LastModified;
            // The pause ensures a rewritten row would get a LastModified strictly later than
            // before.
            System.Threading.Thread.Sleep(20);

            configuration.SessionTimeout = 33;
            Assert.True(configuration.Save());

            Assert.Equal("33", Row("SessionTimeout").Value);
            // Only the changed row gets a new timestamp. Name was unchanged, so it keeps exactly
            // the same LastModified.
            Assert.True(Row("SessionTimeout").LastModified > before);
            Assert.Equal(before, Row("Name").LastModified);
        }

        [Fact]
        public void EveryPropertySavedIsLoadedBackUnderTheSameKey()
        {
            var saved = new KioskConfiguration();
            int n = 1;
            // Skips read-only properties and the *Specified flags, then gives each writable
            // property a value unlikely to equal its default. Bools are flipped, strings are made
            // unique with n, enums get their last member, and numbers get 200 + n. Properties of
            // other types are left alone.
            foreach (var property in typeof(KioskConfiguration).GetProperties().Where(p => p.CanWrite && !p.Name.EndsWith("Specified")))
            {
                Type type = property.PropertyType;
                object value =
                    type == typeof(bool) ? !(bool)property.GetValue(saved) :
                    type == typeof(string) ? (object)("value" + n) :
                    type.IsEnum ? Enum.GetValues(type).GetValue(Enum.GetValues(type).Length - 1) :
                    type == typeof(byte) || type == typeof(ushort) || type == typeof(uint) || type == typeof(int) || type == typeof(decimal) ? Convert.ChangeType(200 + n, type) :
                    null;
                if (value != null)
                {
                    property.SetValue(saved, value);
                }
                n++;
            }
            // TemperatureMonitors is a collection rather than a simple property, so one entry is
            // changed by hand.
            saved.TemperatureMonitors[2].Areas = "Freezer";
            saved.TemperatureMonitors[2].Max = 4.5m;
            // SetConfigProperties writes the properties into Settings. A second instance built
            // from a copy of that list must reproduce them through LoadConfigProperties; a
            // property saved and loaded under different keys would fail here.
            saved.SetConfigProperties();

            var loaded = new KioskConfiguration { Settings = saved.Settings.ToList() };
            loaded.LoadConfigProperties();

            // Promotions is only read from the legacy file; it is not a setting.
            foreach (var property in typeof(KioskConfiguration).GetProperties().Where(p => p.PropertyType.IsValueType || p.PropertyType == typeof(string)))
            {
                if (property.Name.EndsWith("Specified") || property.Name == nameof(KioskConfiguration.MiddlewareUpdatePromotions))
                {
                    continue;
                }
                // The property name is the failure message, so a mismatch names the offending key.
                Assert.True(Equals(property.GetValue(saved), property.GetValue(loaded)), property.Name);
            }
            Assert.Equal("Freezer", loaded.TemperatureMonitors[2].Areas);
            Assert.Equal(4.5m, loaded.TemperatureMonitors[2].Max);
        }

        [DatabaseFact]
        public void ValuesAreReadAndSavedBySettingName()
        {
            iConfigurationService configuration = StartConfiguration();

            // Where possible each default passed to GetValue differs from the seeded value, so a
            // passing assert shows the stored value was read.
            Assert.True(configuration.GetValue(SettingNames.CAMERAENABLED, false));
            Assert.Equal(30, configuration.GetValue(SettingNames.CREDITHANDLER_TRANSACTIONTIMEOUTSECONDS, 0));
            Assert.Equal(25m, configuration.GetValue(SettingNames.SHOPPINGCART_MAXAMOUNT, 0m));
            Assert.Equal(themeTypes.Default, configuration.GetValue(SettingNames.THEME, themeTypes.Legacy));
            Assert.Equal("12345", configuration.GetValue(SettingNames.ADMINPASSWORD));
            Assert.Equal(defaultLanguages.en, configuration.GetValue<defaultLanguages>(SettingNames.MULTILANGUAGE_DEFAULT));
            Assert.True(configuration.GetValue(SettingNames.CREDITHANDLER_USAT_CARDREGISTRATIONSENABLED, true));

            configuration.SaveToDB(SettingNames.OUTOFSERVICELOCKENABLED, "true", true, false);
            configuration.SaveToDB(SettingNames.MULTILANGUAGE_DEFAULT, "fr");
            // "x" cannot be parsed as a quantity, so after restart GetValue returns the caller's
            // default 7.
            configuration.SaveToDB(SettingNames.SHOPPINGCART_MAXQUANTITY, "x");

            iConfigurationService restarted = StartConfiguration();
            Assert.True(restarted.GetValue(SettingNames.OUTOFSERVICELOCKENABLED, false));
            Assert.Equal(defaultLanguages.fr, restarted.GetValue<defaultLanguages>(SettingNames.MULTILANGUAGE_DEFAULT));
            Assert.Equal(7, restarted.GetValue(SettingNames.SHOPPINGCART_MAXQUANTITY, 7));
        }
    }
}
