using Kiosk.Configuration;

namespace DeviceService.Devices
{
    public interface iRfidReader : iDevice
    {
    }

    /// <summary>
    /// No RFID reader is named in the configuration, so the mock is always given.
    /// </summary>
    public static class RfidReader
    {
        public static iRfidReader Factory(KioskConfiguration kioskConfiguration, iDeviceService deviceService)
        {
            return new MockRfidReader();
        }
    }

    /// <summary>
    /// Placeholder reader that never reads a tag.
    /// </summary>
    public class MockRfidReader : DeviceAbstract, iRfidReader
    {
    }
}
