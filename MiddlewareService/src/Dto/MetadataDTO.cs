namespace MiddlewareService
{
    public class MetadataDTO
    {
        public string TeamViewerId { get; set; }
        public string MacAddress { get; set; }
        public string Tag { get; set; }
        /// <summary>
        /// Kiosk program version, "major.minor.build.revision".
        /// </summary>
        public string Version { get; set; }
        /// <summary>
        /// JSON of the temperature monitor's readings; unset without a real sensor board.
        /// </summary>
        public string Temperatures { get; set; }
    }
}
