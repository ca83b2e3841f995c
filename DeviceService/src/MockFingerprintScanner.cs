using System;

namespace DeviceService.Devices
{
    public class MockFingerprintScanner : DeviceAbstract, iFingerprintScanner
    {
        public event EventHandler<FingerprintData> FingerprintScanned;

        /// <summary>
        /// Test hook that raises a scan of the given fingerprint.
        /// </summary>
        public void OnFingerprintScanned(FingerprintData fingerprint)
        {
            FingerprintScanned?.Invoke(this, fingerprint);
        }
    }
}
