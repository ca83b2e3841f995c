/*
 * Carries one scan's fingerprint template and image as untyped objects.
 */
namespace DeviceService.Devices
{
    public class FingerprintData
    {
        public object Fmd { get; set; }
        public object Fid { get; set; }
    }
}
