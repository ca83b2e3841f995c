/*
 * Tracks one kiosk session with two one-second timers. The session countdown warns at ten seconds
 * left and, at zero, raises SessionTimeout and resets all activities. The idle countdown
 * repeatedly raises SessionIdleTimeout while the idle activity has focus. Activities registered
 * with AddActivity are kept in registration order: GetActivity finds one by interface, and
 * SwitchFocus gives it sole focus and starts or refills the countdown if it has a timer. When an
 * activity raises Completed, Complete passes focus to the next incomplete activity or back to the
 * idle activity. Start attaches the timer handlers and Stop detaches them.
 */
using Kiosk.Configuration;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Timers;

namespace SessionService
{
    public class SessionService : iSessionService
    {
        private static readonly string SERVICE_NAME = "Session Service";
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private int sessionTimeout;
        private int idleTimeout;
        private int idleCounter;

        private Timer timer;
        private Timer idleTimer;
        private List<iSessionActivity> activities;

        public event EventHandler SessionTimeout;
        public event EventHandler SessionTimeoutWarning;
        public event EventHandler SessionIdleTimeout;
        public event EventHandler<string> SessionActivityDetected;
        public event EventHandler<ActivityAlert> SessionActivityAlert;

        public int CurrentSessionCounter { get; private set; }
        public iSessionActivity IdleActivity { get; set; }
        public bool IsIdle
        {
            get
            {
                if (this.IdleActivity == null)
                    return false;
                return this.IdleActivity.IsFocused;
            }
        }

        public SessionService()
        {
            activities = new List<iSessionActivity>();
            // Both intervals are one second, so each counter counts down seconds, one per tick.
            this.timer = new Timer(1000);
            this.idleTimer = new Timer(1000);
        }

        /// <summary>
        /// The session countdown from SessionTimeout, and the idle countdown (the screen saver)
        /// from ScreenSaverTimeout, both in seconds.
        /// </summary>
        public SessionService(KioskConfiguration configuration) : this()
        {
            SetSessionTimeout(configuration.SessionTimeout);
            this.idleTimeout = configuration.ScreenSaverTimeout;
            this.idleCounter = this.idleTimeout;
        }

        /// <summary>
        /// Values under 30 seconds, including 0 and negatives, are raised to 30; for example 10
        /// becomes 30 while 45 stays 45. The new value applies at the next refill of the counter,
        /// not to a count already running.
        /// </summary>
        public void SetSessionTimeout(int sessionTimeout)
        {
            if (sessionTimeout < 30)
                this.sessionTimeout = 30;
            else
                this.sessionTimeout = sessionTimeout;
        }

        public void AddActivity(iSessionActivity activity)
        {
            // Adding the same activity twice lists it twice and subscribes twice, so one Completed
            // event runs Complete twice.
            activities.Add(activity);
            activity.Completed += Activity_Completed;
        }

        private void Activity_Completed(object sender, EventArgs e)
        {
            // The sender must be the activity itself, since it is cast to iSessionActivity.
            Complete((iSessionActivity)sender);
        }

        //we could potentially have multiple instances of each activity type, but having 
        //just a single reference to any one of them is sufficient for retrieval
        public T GetActivity<T>(bool switchFocus = true) where T : iSessionActivity
        {
            return (T)GetActivity(typeof(T), switchFocus);
        }

        //non-generic version, used internally for obvious reasons
        public iSessionActivity GetActivity(Type type, bool switchFocus = true)
        {
            logger.Info(string.Format("SessionService GetActivity - Retreiving Activity of Type {0}", type));
            // Matches by interface type only, so T must be an interface the activity implements
            // directly. With no match this returns null.
            var sessionActivity = activities.Where(x => x.GetType().GetInterfaces().Contains(type)).FirstOrDefault();
            if (sessionActivity == null)
            {
                logger.Error(string.Format("SessionService GetActivity - No activity of Type {0} is registered", type));
                return null;
            }
            if(!sessionActivity.IsFocused)
            {
                if(switchFocus)
                    SwitchFocus(sessionActivity);
                else
                    logger.Info(string.Format("SessionService GetActivity - {0} Retrieved w/o switching focus (switchFocus=false)", type));
            }
            else
                logger.Info(string.Format("SessionService GetActivity - {0} Retrieved w/o switching focus (IsFocused=true)", type));

            return sessionActivity;
        }

        public void ActivityDetected(object sender, string message)
        {
            // The sender must not be null, since GetType is called on it.
            logger.Info(string.Format("SessionService: Activity Detected from {0}, Resetting Timer (Message:{1})", sender.GetType(), message));
            Trace.WriteLine(string.Format("SessionService ActivityDetected?.({0}, '{1}')", sender.GetType(), message));
            SessionActivityDetected?.Invoke(this, message);
            // Only the counters are refilled; a stopped session timer stays stopped, because
            // ResetSessionTimer acts only on a running one.
            this.idleCounter = this.idleTimeout;
            ResetSessionTimer();
        }

        public void ActivityAlert(string subject, string body = "")
        {
            SessionActivityAlert?.Invoke(this, new ActivityAlert
            {
                Subject = subject,
                Body = body
            });
        }

        public void SessionTimerElapsed(object sender, EventArgs e)
        {
            CurrentSessionCounter--;
            // Example: with the 30-second minimum, the counter starts at 30, reaches 10 on the
            // twentieth tick and warns once, then reaches 0 ten ticks later. With the
            // parameterless constructor and no SetSessionTimeout, sessionTimeout is 0, so the
            // first tick drops the counter to -1 and times out without a warning.
            if (CurrentSessionCounter == 10)
                SessionTimeoutWarning?.Invoke(this, EventArgs.Empty);

            if (CurrentSessionCounter < 1)
            {
                // Stopping first refills the counter to the full timeout before handlers run and
                // halts further ticks.
                StopSessionTimer();
                SessionTimeout?.Invoke(this, EventArgs.Empty);
                // ResetActivities completes and unfocuses every listed activity and then focuses
                // IdleActivity, which must be set.
                ResetActivities();
                logger.Warn(SERVICE_NAME + " - SessionTimeoutElapsed - Session Timeout has occurred, firing session timeout event");
            }
        }

        /// <summary>
        /// Counts down while the session is idle; at zero SessionIdleTimeout fires and the count
        /// starts again. Any activity, or leaving idle, restarts it.
        /// </summary>
        public void IdleTimerElapsed(object sender, EventArgs e)
        {
            if (!IsIdle)
            {
                this.idleCounter = this.idleTimeout;
                return;
            }

            // Example: with idleTimeout 60, the event fires on the sixtieth idle tick, the counter
            // refills to 60, and it fires again sixty ticks later while still idle.
            if (--this.idleCounter < 1)
            {
                this.idleCounter = this.idleTimeout;
                SessionIdleTimeout?.Invoke(this, EventArgs.Empty);
            }
        }

        public void ResetSessionTimer()
        {
            Trace.WriteLine(string.Format("SessionService ResetSessionTimer - Resetting timer {0}/{1}", CurrentSessionCounter, sessionTimeout));
            // Does nothing while the timer is stopped, so reported activity refreshes a running
            // countdown but never starts one. Stop followed by Start restarts the one-second
            // interval, giving the refilled count a full second before its first tick.
            if (timer.Enabled)
            {
                logger.Info(string.Format("SessionService ResetSessionTimer - Current session {0}/{1} seconds remaining", CurrentSessionCounter, sessionTimeout));
                timer.Stop();
                this.CurrentSessionCounter = this.sessionTimeout;
                timer.Start();
            }
        }

        public void StopSessionTimer()
        {
            Trace.WriteLine(string.Format("SessionService StopSessionTimer - Stopping timer {0}/{1}", CurrentSessionCounter, sessionTimeout));
            if (timer.Enabled)
            {
                timer.Stop();
                // The counter is refilled only when the timer was running; a stopped timer keeps
                // its last value.
                this.CurrentSessionCounter = this.sessionTimeout;
            }
        }

        public void Stop()
        {
            logger.Info("Session Service Stopped - Timer Stopped");
            // Start re-attaches these handlers, so a Stop and Start pair leaves one subscription
            // each; two Start calls without a Stop would count down twice per tick.
            timer.Elapsed -= SessionTimerElapsed;
            idleTimer.Elapsed -= IdleTimerElapsed;
            idleTimer.Stop();
            StopSessionTimer();
            StopActivities();
        }

        public void Start()
        {
            logger.Info("SessionService Start - Subscribe to timer and focus IdleActivity");
            timer.Elapsed += SessionTimerElapsed;
            idleTimer.Elapsed += IdleTimerElapsed;
            // With an idleTimeout of 0 or less, as after the parameterless constructor, the idle
            // timer never runs and SessionIdleTimeout never fires.
            if (this.idleTimeout > 0)
                idleTimer.Start();
            // Focus is called directly rather than through SwitchFocus, so the session countdown
            // is not started here.
            this.IdleActivity?.Focus();
        }

        public void ResetActivities()
        {
            StopSessionTimer();
            StopActivities(); 
            this.IdleActivity.Focus();
        }

        private void StopActivities()
        {
            Trace.WriteLine(this.ToString());
            // Each listed activity is completed before it is unfocused; IdleActivity is affected
            // only if it was also added to the list.
            activities.ForEach(x =>
            {
                if (!x.IsCompleted)
                    x.Complete();
                if (x.IsFocused)
                    x.Unfocus();
            });
        }

        public void Complete(iSessionActivity sessionActivity, Type nextFocus = null)
        {
            // For the activities shown, Complete sets IsCompleted, so the activity just completed
            // is not picked again below.
            sessionActivity.Complete();
            if (sessionActivity.IsFocused)
                sessionActivity.Unfocus();

            // Focus passes on only when no listed activity still has it. The first incomplete
            // activity in registration order is focused directly, leaving the countdown running
            // unchanged; with none left, the idle activity takes focus and the countdown stops.
            if (!activities.Where(x => x.IsFocused).Any())
            {
                var activity = activities.Where(x => !x.IsCompleted).FirstOrDefault();
                if (activity != null)
                    activity.Focus();
                else
                {
                    this.IdleActivity?.Focus();
                    StopSessionTimer();
                }
            }
        }

        private void SwitchFocus(iSessionActivity sessionActivity)
        {
            logger.Info(string.Format("SessionService SwitchFocus - Setting Focus to {0}", sessionActivity.GetType()));
            if (!sessionActivity.IsFocused)
            {
                // Afterwards at most one listed activity has focus.
                activities.ForEach(x => { if (x.IsFocused) x.Unfocus(); });
                sessionActivity.Focus();
            }
            else
                logger.Info(string.Format("SessionService SwitchFocus - {0} already has focus", sessionActivity.GetType()));

            // An activity without a timer stops the countdown. Otherwise a stopped countdown is
            // loaded with the full timeout and started, and a running one is refilled.
            if(!sessionActivity.HasTimer)
            {
                logger.Info("SessionService SwitchFocus - " + sessionActivity.GetType().ToString() + " Does not have timer - disabling SessionTimer");
                this.StopSessionTimer();
            }
            else if (!timer.Enabled)
            {
                this.CurrentSessionCounter = this.sessionTimeout;
                timer.Start();
            }
            else
                ResetSessionTimer();

            Trace.Write(this.ToString());
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("SessionService - Timer Running: {0} Timeout: {1}", timer.Enabled, sessionTimeout));
                // Focused activities are listed first, then incomplete ones before completed ones,
                // since false sorts before true.
                activities.OrderByDescending(x => x.IsFocused).ThenBy(x => x.IsCompleted).ToList().ForEach(x =>
                {
                    sb.AppendLine(string.Format("{0}: Focused: {1} IsCompleted: {2}", x.GetType(), x.IsFocused, x.IsCompleted));
                });
            return sb.ToString();
        }

    }
}
