/*
 * Checks LanguageService as it is loaded from the copied language files, an extra xx file, and
 * then the database. The tests cover the selected language with English fallback, upper-casing,
 * null for unknown or null keys, cycling through languages with ChangeLanguage, and database
 * strings taking precedence over file strings.
 */
using System;
using System.IO;
using Kiosk.Database;
using LanguageService;
using Xunit;

namespace Kiosk.Tests
{
    public class LanguageTests : DatabaseTest
    {
        /// <summary>
        /// As App.Application_Startup does it: the language files of the Languages folder, then
        /// the database.
        /// </summary>
        private LanguageService.LanguageService Start(Iso639languages language)
        {
            // The build output's language files are copied into a relative Languages folder, from
            // which the service loads. The cycle test below shows that the added xx code is not
            // among the languages cycled through.
            Directory.CreateDirectory("Languages");
            foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Languages")))
            {
                File.Copy(file, Path.Combine("Languages", Path.GetFileName(file)));
            }
            File.WriteAllText("Languages/Language.xx.xml", "<Language code=\"xx\"><String key=\"CANCEL\">?</String></Language>");

            var service = new LanguageService.LanguageService(language);
            foreach (string file in Directory.GetFiles("Languages", "Language.*.xml"))
            {
                service.LoadFromFile(file);
            }
            // The database is loaded last, after every file.
            service.LoadFromDB();
            return service;
        }

        [DatabaseFact]
        public void StringsComeInTheSelectedLanguageWithEnglishFallback()
        {
            var service = Start(Iso639languages.fr);

            Assert.Equal(Iso639languages.fr, service.SelectedLanguage);
            Assert.Equal("ANNULER", service.GetValueToUpper("CANCEL"));
            Assert.Null(service.GetValueToUpper("NO_SUCH_KEY"));
            Assert.Null(service.GetValue(null));

            // This key exists only in English, yet it is returned while French is selected, which
            // shows the fallback.
            File.WriteAllText("only-en.xml", "<Language code=\"en\"><String key=\"ONLY_EN\">Only English</String></Language>");
            service.LoadFromFile("only-en.xml");
            Assert.Equal("Only English", service.GetValue("ONLY_EN"));
        }

        [DatabaseFact]
        public void ChangingTheLanguageCyclesThroughTheLanguages()
        {
            var service = Start(Iso639languages.en);
            Assert.Equal("Cancel", service.GetValue("CANCEL"));

            // From English the cycle goes to French, then Spanish, then back to English.
            service.ChangeLanguage();
            Assert.Equal("Annuler", service.GetValue("CANCEL"));
            service.ChangeLanguage();
            Assert.Equal("Cancelar", service.GetValue("CANCEL"));
            service.ChangeLanguage();
            Assert.Equal(Iso639languages.en, service.SelectedLanguage);
            Assert.Equal("Cancel", service.GetValue("CANCEL"));
        }

        [DatabaseFact]
        public void AStringInTheDatabaseOverridesTheFile()
        {
            using (var db = new EfDbContext())
            {
                db.LanguageStrings.Add(new LanguageString { Language = "es", Key = "CANCEL", Value = "Anular" });
                db.SaveChanges();
            }

            var service = Start(Iso639languages.es);

            Assert.Equal("Anular", service.GetValue("CANCEL"));
            // The database value applies only to es; after switching on to English, the file value
            // is returned.
            service.ChangeLanguage();
            Assert.Equal("Cancel", service.GetValue("CANCEL"));
        }
    }
}
