namespace MiddlewareService
{
    /// <summary>
    /// Body of the provisioning request a kiosk without an API key sends; member names are
    /// serialized as written.
    /// </summary>
    public class ProvisionRequestDTO
    {
        public int equipmentTypeId { get; set; }
        public string teamViewerId { get; set; }
        /// <summary>
        /// The kiosk's MAC address.
        /// </summary>
        public string tag { get; set; }
    }
}
