namespace MiddlewareService
{
    /// <summary>
    /// Answer to a provisioning request. apiKey and name stay empty until the back office has
    /// activated the kiosk; until then only the activation code is set.
    /// </summary>
    public class ProvisionResponseDTO
    {
        public string activationCode { get; set; }
        public string apiKey { get; set; }
        public string name { get; set; }
    }
}
