/*
 * Contract for the kiosk session: events for timeout, timeout warning, idle timeout, detected
 * activity and alerts; a registry of activities with retrieval by type and completion; and control
 * of the session countdown.
 */
using System;

namespace SessionService
{
    public interface iSessionService
    {
        event EventHandler SessionTimeout;
        event EventHandler SessionTimeoutWarning;
        event EventHandler SessionIdleTimeout;
        event EventHandler<string> SessionActivityDetected;
        event EventHandler<ActivityAlert> SessionActivityAlert;

        bool IsIdle { get; }
        iSessionActivity IdleActivity { get; set; }

        /// <summary>
        /// In the implementation shown, switchFocus set to false returns the activity without
        /// moving focus, and an unmatched type returns null.
        /// </summary>
        T GetActivity<T>(bool switchFocus = true) where T : iSessionActivity;
        void ResetActivities();    
        void ResetSessionTimer();
        void SetSessionTimeout(int sessionTimeout);
        int CurrentSessionCounter { get; }
        void Start();
        void Stop();
        void ActivityAlert(string subject, string body = "");
        void ActivityDetected(object sender, string message);
        void AddActivity(iSessionActivity activity);
        void Complete(iSessionActivity sessionActivity, Type nextFocus = null);
    }
}
