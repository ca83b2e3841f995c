/*
 * Contract for loading settings from a file or the database, reading them plain, typed or with a
 * default, and saving one.
 */
namespace ConfigurationService
{
    public interface iConfigurationService
    {
        void LoadFromFile(string path);
        void LoadFromDB();
        string GetValue(string name);
        T GetValue<T>(string name);
        T GetValue<T>(string name, T defaultValue);
        void SaveToDB(string name, string value, bool localOnly = true, bool reloadProperties = true);
    }
}
