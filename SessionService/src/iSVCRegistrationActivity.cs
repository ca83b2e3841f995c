/*
 * Session activity that reports swiped card data as a string.
 */
using System;

namespace SessionService
{
    public interface iSVCRegistrationActivity: iSessionActivity
    {
        event EventHandler<string> CardSwiped;
    }
}
