/*
 * Tracks one device's test run: a list of Test entries, an overall status derived from them and an
 * online state, each paired with a brush for display. UpdateTest records one test's outcome and
 * then recomputes Status. The Status setter picks the matching status brush and, for IGNORE,
 * resets every test. Brushes come from application resources by key, so Application.Current must
 * hold those resources when a DeviceTest is built. The online text comes from the language service
 * passed to the constructor.
 */
using LanguageService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Kiosk.Ui.Helpers
{
    public class DeviceTest
    {
        #region Private
        private TestStatus _status;
        private bool _online;
        private iLanguageService languageService;
        #endregion Private
        public Type DeviceType { get; set; }
        public string DeviceName { get; set; }
        public string State { get; private set; }
        public Brush StatusColor { get; private set; }
        public Brush OnlineColor { get; private set; }
        public List<Test> Tests { get; set; }
        /// <summary>
        /// Positional: SetStatusColor indexes this list by the integer value of a TestStatus, so
        /// the entry order must follow the enum's values.
        /// </summary>
        public List<Brush> StatusColors { get; private set; }

        // Device Status Indicator
        // Untested is Gray
        // Incomplete is Orange
        // Failed is Red
        // Passed is Green
        // Ignored and Optional are Gray
        public TestStatus Status 
        {
            get { return _status; }
            set {
                _status = value;
                if (value == TestStatus.IGNORE)
                {
                    // Reset tests since test is being ignored
                    if (Tests != null)
                    {
                        // Ignoring the device marks each test IGNORE and not tested, but leaves
                        // each Result as it was.
                        Tests.ForEach(x => { x.Status = TestStatus.IGNORE; x.Tested = false; });
                    }
                }
                SetStatusColor(value);
            }
        }

        public bool Online
        {
            get { return _online; }
            set { _online = value; SetOnlineState(value); }
        }

        public DeviceTest(string name, iLanguageService languageService)
        {
            this.languageService = languageService;
            Init(null, name);
        }

        public DeviceTest(Type deviceType, string name, iLanguageService languageService)
        {
            this.languageService = languageService;
            Init(deviceType, name);
        }

        private void Init(Type deviceType, string name)
        {
            // Must be filled before SetStatusColor runs below, which reads it. A status whose
            // integer value is six or more makes ElementAt throw.
            StatusColors = new List<Brush>
            {
                Application.Current.FindResource("Green") as SolidColorBrush,
                Application.Current.FindResource("Red") as SolidColorBrush,
                Application.Current.FindResource("Gray") as SolidColorBrush,
                Application.Current.FindResource("Orange") as SolidColorBrush,
                Application.Current.FindResource("Gray") as SolidColorBrush,
                Application.Current.FindResource("Gray") as SolidColorBrush
            };
            DeviceType = deviceType;
            DeviceName = name;
            SetStatusColor(TestStatus.UNTESTED);
            // Needs languageService, which both constructors assign before calling Init.
            SetOnlineState(false);
        }

        public void Reset()
        {
            // Goes through the Status setter, so the status brush is reset to the UNTESTED entry
            // too.
            Status = TestStatus.UNTESTED;
            if (Tests != null)
            {
                Tests.ForEach(x => { x.Status = TestStatus.UNTESTED; x.Tested = false; x.Result = string.Empty; });
            }
        }

        public void UpdateTest(Test t, TestStatus status, bool? online = null)
        {
            if (online.HasValue)
            {
                Online = online.Value;
            }
            // Matches by reference, since Test does not override equality. Tests must be set
            // before this call or the query throws. A Test that is not in the list changes nothing
            // here but still triggers the recount below.
            Tests.Where(x => x == t).ToList().ForEach(x => { x.Status = status; x.Tested = true; });

            // if there is more tests to do then set to incomplete
            if (Tests.Any(x => x.Status == TestStatus.UNTESTED))
            {
                // Untested work is checked before failures, so three tests with one UNTESTED and
                // one FAILED give INCOMPLETE. Tests marked IGNORE count as neither untested nor
                // failed, so a list of only passed and ignored tests ends as PASSED.
                Status = TestStatus.INCOMPLETE;
                return;
            }
            // if any test failed then set to failed
            if (Tests.Any(x => x.Status == TestStatus.FAILED))
            {
                // Reached only when no test is untested.
                Status = TestStatus.FAILED;
                return;
            }
            // all tests done and none failed, so set to passed
            Status = TestStatus.PASSED;
        }

        private void SetStatusColor(TestStatus status)
        {
            StatusColor = StatusColors.ElementAt((int)status);
        }

        private void SetOnlineState(bool online)
        {
            State = online ? languageService.GetValueToUpper("ONLINE") : languageService.GetValueToUpper("OFFLINE");
            // Online maps to the Green resource and offline to Red, independent of the status
            // brush list.
            OnlineColor = online ? Application.Current.FindResource("Green") as SolidColorBrush : Application.Current.FindResource("Red") as SolidColorBrush;
        }
    }

    /// <summary>
    /// A single check on a device: Tested and Result start cleared, Status defaults to UNTESTED,
    /// and DeviceTest updates all three.
    /// </summary>
    public class Test
    {
        public bool Tested { get; set; }
        public string Description { get; set; }
        public string Result { get; set; }
        public object TestParameter { get; set; }
        public TestStatus Status { get; set; }
        public Test(string desc, object parameter = null, TestStatus status = TestStatus.UNTESTED)
        {
            Description = desc;
            TestParameter = parameter;
            Tested = false;
            Status = status;
            Result = string.Empty;
        }
    }
}
