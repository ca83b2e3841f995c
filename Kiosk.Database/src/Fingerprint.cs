/*
 * Entity for one enrolled fingerprint: the account and identity it belongs to, its template and
 * token data, and creation and last-access times.
 */
using System;

namespace Kiosk.Database
{
    public class Fingerprint
    {
        public int Id { get; set; }
        public string AccountId { get; set; }
        public string Identity { get; set; }
        /// <summary>
        /// The fingerprint template as Fmd XML.
        /// </summary>
        public string FmdData { get; set; }
        public string TokenData { get; set; }
        public DateTime Created { get; set; }
        public DateTime LastAccessed { get; set; }
    }
}
