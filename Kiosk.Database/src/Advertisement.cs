/*
 * Entity for one advertisement as the server defines it: its type, title and text, an optional
 * show window, the screens it appears on, a view count, and an optional DataFile holding its
 * content.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Kiosk.Database
{
    public class Advertisement
    {
        /// <summary>
        /// The server's id, not generated here.
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int Id { get; set; }
        public AdvertisementTypes AdvertisementType { get; set; }
        [MaxLength(255)]
        public string Title { get; set; }
        public string Description { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public bool ScreenSaver { get; set; }
        public bool HomeScreen { get; set; }
        public bool FullScreen { get; set; }
        public bool ShowTitle { get; set; }
        public DateTime LastUpdatedUtc { get; set; }
        public int NumberOfViews { get; set; }
        public string DataFileGuid { get; set; }

        /// <summary>
        /// Not loaded with the row: EfDbContext turns lazy loading off, so this stays null unless
        /// it is included.
        /// </summary>
        public DataFile DataFile { get; set; }
    }
}
