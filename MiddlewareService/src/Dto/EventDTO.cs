using System;

namespace MiddlewareService
{
    /// <summary>
    /// An event message with its attached files (snapshots) as posted to the back office.
    /// </summary>
    public class EventDTO
    {
        public DateTimeOffset EventTimeOffset { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public SaleDTO Sale { get; set; }
        public DataFileDTO[] Attachments { get; set; }
    }
}
