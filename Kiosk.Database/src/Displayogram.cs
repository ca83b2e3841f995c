/*
 * Entities for a product layout: a Displayogram with its days, time window and a Default flag, and
 * its Selections, each putting a product code at a row and position, optionally under another
 * name.
 */
using System.Collections.Generic;

namespace Kiosk.Database
{
    public class Displayogram
    {
        public int Id { get; set; }
        public string Days { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }
        public bool Default { get; set; }

        public List<DisplayogramSelection> Selections { get; set; } = new List<DisplayogramSelection>();
    }

    public class DisplayogramSelection
    {
        public int Id { get; set; }
        public int DisplayogramId { get; set; }
        public int Row { get; set; }
        public int Position { get; set; }
        public string ProductCode { get; set; }
        public string AlternateName { get; set; }
    }
}
