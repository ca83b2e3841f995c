/*
 * Holds one kiosk promotion record, with its type, title, schedule, display flags, view count and
 * a link to a data file. Data annotations limit the title length and the range of the type, and
 * the enum below supplies the four numbers that range accepts.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Kiosk.Database
{
    public class Promotion
    {
        #region Properties
        public int Id { get; set; }
        /// <summary>
        /// Only a value whose number is 1, 2, 3 or 4 passes; an undefined enum number fails
        /// validation.
        /// </summary>
        [Range(1, 4, ErrorMessage = "PromotionType must be 1, 2, 3 or 4")]
        public PromotionTypes PromotionType { get; set; }
        
        /// <summary>
        /// Validation rejects a title longer than 255 characters.
        /// </summary>
        [MaxLength(255)]
        public string Title { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Both dates are nullable, so a promotion may have no start date, no end date, or neither.
        /// </summary>
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public bool ScreenSaver { get; set; }
        public bool HomeScreen { get; set; }
        public bool FullScreen { get; set; }
        public bool ShowTitle { get; set; }
        public DateTime LastUpdatedUtc { get; set; }
        public int NumberOfViews { get; set; }
        public String DataFileGuid { get; set; } // foreign key to datafile guid
        #endregion

        #region Navigation properties
        public DataFile DataFile { get; set; }
        #endregion
    }

    /// <summary>
    /// Numbering starts at 1, so the default value 0 is no member and fails the Range check on
    /// PromotionType.
    /// </summary>
    public enum PromotionTypes
    {
        MenuBarImage = 1,
        CarouselImage = 2,
        MarqueeImage = 3,
        CarouselVideo = 4
    }
}
