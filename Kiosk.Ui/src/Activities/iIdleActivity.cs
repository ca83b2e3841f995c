using SessionService;

namespace Kiosk.Ui.Activities
{
    /// <summary>
    /// The idle screen, the session's IdleActivity: focused when nothing else is.
    /// </summary>
    public interface iIdleActivity : iSessionActivity
    {
    }
}
