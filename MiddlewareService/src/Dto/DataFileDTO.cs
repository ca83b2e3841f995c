using System;

namespace MiddlewareService
{
    /// <summary>
    /// A media file or attachment; Data travels as base64 in JSON.
    /// </summary>
    public class DataFileDTO
    {
        public Guid DataFileGuid { get; set; }
        public string Filename { get; set; }
        public string MimeType { get; set; }
        public byte[] Data { get; set; }
    }
}
