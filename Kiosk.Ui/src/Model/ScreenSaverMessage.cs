/*
 * Declares an empty message class, internal by default, carrying no data.
 */
namespace Kiosk.Ui.Model
{
    class ScreenSaverMessage
    {
    }
}
