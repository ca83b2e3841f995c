using System;

namespace Kiosk.Database
{
    public class Message
    {
        public int Id { get; set; }
        public MessageTypes MessageType { get; set; }
        public DateTime MessageTime { get; set; }
        public string Receipient { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        /// <summary>
        /// JSON of the sale the message is about, if any.
        /// </summary>
        public string Sale { get; set; }
        /// <summary>
        /// Comma-separated DataFile ids.
        /// </summary>
        public string Attachments { get; set; }
        public DateTime? ProcessedDate { get; set; }
    }
}
