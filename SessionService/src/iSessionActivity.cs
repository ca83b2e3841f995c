using System;

namespace SessionService
{
    /// <summary>
    /// A screen step in the session. The session service watches Completed to move focus to the
    /// next activity.
    /// </summary>
    public interface iSessionActivity
    {
        event EventHandler Completed;
        void Focus();
        void Unfocus();
        void Complete();
        bool IsFocused { get; }
        bool IsCompleted { get; }
        bool HasTimer { get; } // If an activity indicates HasTimer, the timer should be activated for the focussed activity
    }
}
