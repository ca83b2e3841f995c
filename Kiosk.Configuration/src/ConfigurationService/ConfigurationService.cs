using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Kiosk.Configuration;
using Kiosk.Database;
using NLog;

namespace ConfigurationService
{
    /// <summary>
    /// The kiosk's configuration as the program uses it: a KioskConfiguration, so it is handed to
    /// every part that takes one, with access to the settings by key.
    /// </summary>
    public class ConfigurationService : KioskConfiguration, iConfigurationService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public ConfigurationService(string defaultName)
        {
            Name = defaultName;
            this.SetConfigProperties();
        }

        /// <summary>
        /// Imports the legacy Config/Kiosk.config once, then takes the settings of the given file
        /// (a list of Setting elements with Name and Value). A missing file changes nothing.
        /// </summary>
        public void LoadFromFile(string path)
        {
            KioskConfigurationExtension.LoadFromFile(this);

            try
            {
                if (File.Exists(path))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(List<Setting>), new XmlRootAttribute("Settings"));
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        foreach (Setting setting in (List<Setting>)serializer.Deserialize(fs))
                        {
                            this.UpsertSetting(setting.Name, setting.Value);
                        }
                    }
                    this.LoadConfigProperties();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"An unhandled exception has occurred while reading {path}");
            }
        }

        public void LoadFromDB()
        {
            KioskConfigurationExtension.LoadFromDB(this);
        }

        public string GetValue(string name)
        {
            return this.GetSetting(name).Value;
        }

        public T GetValue<T>(string name)
        {
            return GetValue(name, default(T));
        }

        public T GetValue<T>(string name, T defaultValue)
        {
            Setting setting = this.GetSetting(name);
            Type type = typeof(T);
            object value;

            if (type.IsEnum)
            {
                value = setting.ToEnum(defaultValue);
            }
            else if (type == typeof(bool))
            {
                value = setting.ToBool((bool)(object)defaultValue);
            }
            else if (type == typeof(int))
            {
                value = setting.ToInt((int)(object)defaultValue);
            }
            else if (type == typeof(decimal))
            {
                value = setting.ToDecimal((decimal)(object)defaultValue);
            }
            else if (type == typeof(string))
            {
                value = setting.DefaultString((string)(object)defaultValue);
            }
            else
            {
                try
                {
                    value = string.IsNullOrEmpty(setting.Value) ? defaultValue : Convert.ChangeType(setting.Value, type);
                }
                catch (Exception)
                {
                    value = defaultValue;
                }
            }
            return (T)value;
        }

        /// <summary>
        /// Writes one setting to the database and, unless told otherwise, rebuilds the typed
        /// properties from the settings.
        /// </summary>
        public void SaveToDB(string name, string value, bool localOnly = true, bool reloadProperties = true)
        {
            this.UpsertSetting(name, value);
            this.GetSetting(name).LocalOnly = localOnly;
            KioskConfigurationExtension.SaveToDB(this);
            if (reloadProperties)
            {
                this.LoadConfigProperties();
            }
        }
    }
}
