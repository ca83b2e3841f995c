/*
 * Entity for a stored blob, such as advertisement content, keyed by a guid string, with creation
 * and last-access times.
 */
using System;

namespace Kiosk.Database
{
    public class DataFile
    {
        /// <summary>
        /// Guid string.
        /// </summary>
        public string Id { get; set; }
        public byte[] Data { get; set; }
        public DateTime Created { get; set; }
        public DateTime LastAccessed { get; set; }
    }
}
