using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Kiosk.Database;
using NLog;

namespace LanguageService
{
    /// <summary>
    /// ISO 639-1 codes of the languages the screens are shown in.
    /// </summary>
    public enum Iso639languages
    {
        en,
        fr,
        es
    }

    public interface iLanguageService
    {
        Iso639languages SelectedLanguage { get; }
        string GetValue(string key);
        string GetValueToUpper(string key);
        void ChangeLanguage();
        void LoadFromFile(string path);
        void LoadFromDB();
    }

    /// <summary>
    /// The screens' strings by key, per language: from the language files
    /// (Languages/Language.[code].xml), overridden by the LanguageStrings table. A key missing in
    /// the selected language falls back to English; an unknown key gives null.
    /// </summary>
    public class LanguageService : iLanguageService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly Dictionary<Iso639languages, Dictionary<string, string>> strings = new Dictionary<Iso639languages, Dictionary<string, string>>();

        public LanguageService(Iso639languages language)
        {
            SelectedLanguage = language;
        }

        public Iso639languages SelectedLanguage { get; private set; }

        public string GetValue(string key)
        {
            if (key == null)
            {
                return null;
            }
            if (strings.TryGetValue(SelectedLanguage, out var selected) && selected.TryGetValue(key, out string value))
            {
                return value;
            }
            if (strings.TryGetValue(Iso639languages.en, out var english) && english.TryGetValue(key, out value))
            {
                return value;
            }
            return null;
        }

        public string GetValueToUpper(string key)
        {
            return GetValue(key)?.ToUpper();
        }

        /// <summary>
        /// Moves to the next language: en, fr, es, then en again.
        /// </summary>
        public void ChangeLanguage()
        {
            Iso639languages[] languages = (Iso639languages[])Enum.GetValues(typeof(Iso639languages));
            SelectedLanguage = languages[(Array.IndexOf(languages, SelectedLanguage) + 1) % languages.Length];
        }

        /// <summary>
        /// Reads a language file: a Language element whose code attribute names the language,
        /// holding String elements with a key attribute. A bad file is logged and skipped.
        /// </summary>
        public void LoadFromFile(string path)
        {
            try
            {
                XmlDocument document = new XmlDocument();
                document.Load(path);
                Iso639languages language = (Iso639languages)Enum.Parse(typeof(Iso639languages), document.DocumentElement.GetAttribute("code"));
                foreach (XmlElement element in document.DocumentElement.GetElementsByTagName("String"))
                {
                    Set(language, element.GetAttribute("key"), element.InnerText);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"The language file {path} could not be read");
            }
        }

        public void LoadFromDB()
        {
            try
            {
                using (EfDbContext db = new EfDbContext())
                {
                    foreach (LanguageString row in db.LanguageStrings.ToList())
                    {
                        if (Enum.TryParse(row.Language, out Iso639languages language))
                        {
                            Set(language, row.Key, row.Value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "The language strings could not be read from the database");
            }
        }

        private void Set(Iso639languages language, string key, string value)
        {
            if (!strings.TryGetValue(language, out var values))
            {
                values = new Dictionary<string, string>();
                strings[language] = values;
            }
            values[key] = value;
        }
    }
}
