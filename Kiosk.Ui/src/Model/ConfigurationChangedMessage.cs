/*
 * Empty class with no members, so any meaning comes only from its type.
 */
namespace Kiosk.Ui.Model
{
    public class ConfigurationChangedMessage
    {
        public ConfigurationChangedMessage()
        {
        }
    }
}
