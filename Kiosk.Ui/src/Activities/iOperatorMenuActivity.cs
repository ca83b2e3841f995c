using SessionService;

namespace Kiosk.Ui.Activities
{
    /// <summary>
    /// The operator menu; focusing it stops the session countdown.
    /// </summary>
    public interface iOperatorMenuActivity : iSessionActivity
    {
    }
}
