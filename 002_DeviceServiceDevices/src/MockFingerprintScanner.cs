using System;

namespace DeviceService.Devices
{
    public class MockFingerprintScanner : DeviceAbstract, iFingerprintScanner
    {
        public event EventHandler<FingerprintData> FingerprintScanned;
    }
}
