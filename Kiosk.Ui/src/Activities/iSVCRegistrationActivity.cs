/*
 * Contract for the card registration step, which exposes only the swipe event.
 */
using SessionService;
using System;

namespace Kiosk.Ui.Activities
{
    public interface iSVCRegistrationActivity : iSessionActivity
    {
        event EventHandler<string> CardSwiped;
    }
}
