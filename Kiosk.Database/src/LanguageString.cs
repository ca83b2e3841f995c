namespace Kiosk.Database
{
    /// <summary>
    /// A screen string stored in the database; it overrides the language file's text for its
    /// Language (ISO 639-1 code) and Key.
    /// </summary>
    public class LanguageString
    {
        public string Language { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
