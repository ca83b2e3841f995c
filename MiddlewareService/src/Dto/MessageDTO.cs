using System;
using Kiosk.Database;

namespace MiddlewareService
{
    /// <summary>
    /// An alert, e-mail or sale message as posted to the back office.
    /// </summary>
    public class MessageDTO
    {
        public MessageTypes MessageType { get; set; }
        public DateTimeOffset MessageTimeOffset { get; set; }
        public string Recipient { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public SaleDTO Sale { get; set; }
    }
}
