using System;

namespace DeviceService.Helpers
{
    /// <summary>
    /// A command the runner submits again each time Interval has passed since LastRun. With a zero
    /// Interval it is never sent: it listens, and gets every chunk that arrives unasked.
    /// </summary>
    public class RunnerCommand
    {
        public iSerialCommand SerialCommand { get; set; }
        public TimeSpan Interval { get; set; }
        public DateTime LastRun { get; set; }
    }
}
