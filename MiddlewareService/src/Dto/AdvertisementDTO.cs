using System;

namespace MiddlewareService
{
    /// <summary>
    /// An advertisement as the back office sends it; its media file is fetched separately by
    /// DataFileGuid.
    /// </summary>
    public class AdvertisementDTO
    {
        /// <summary>
        /// The back office's id, kept as Kiosk.Database.Advertisement.Id.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Kiosk.Database.AdvertisementTypes value.
        /// </summary>
        public int PlacementType { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public bool ScreenSaver { get; set; }
        public bool HomeScreen { get; set; }
        public bool FullScreen { get; set; }
        public bool ShowTitle { get; set; }
        public Guid DataFileGuid { get; set; }
        public DateTime LastUpdated { get; set; }
    }
}
