/*
 * Carries a device alert's subject and body, both set once at construction and read-only.
 */
using System;

namespace DeviceService
{
    public class DeviceAlertArgs : EventArgs
    {
        public DeviceAlertArgs(string subject, string body)
        {
            Subject = subject;
            Body = body;
        }

        public string Subject { get; }
        public string Body { get; }
    }
}
