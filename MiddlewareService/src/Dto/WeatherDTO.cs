namespace MiddlewareService
{
    /// <summary>
    /// Current weather at the kiosk's location.
    /// </summary>
    public class WeatherDTO
    {
        /// <summary>
        /// Degrees; null or 0 is shown as no data.
        /// </summary>
        public decimal? Temperature { get; set; }
        /// <summary>
        /// Icon code such as "01d" or "50n", the name of an image under Images/Weather.
        /// </summary>
        public string Icon { get; set; }
    }
}
