/*
 * Plain data holders: an entry with days, start and end times as strings plus a default flag,
 * holding row-and-position product selections; the list starts empty, not null.
 */
using System.Collections.Generic;

namespace MiddlewareService
{
    public class DisplayogramDTO
    {
        public string Days { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }
        public bool Default { get; set; }
        public List<DisplayogramSelectionDTO> Selections { get; set; } = new List<DisplayogramSelectionDTO>();
    }

    public class DisplayogramSelectionDTO
    {
        public int Row { get; set; }
        public int Position { get; set; }
        public string ProductCode { get; set; }
        public string AlternateName { get; set; }
    }
}
