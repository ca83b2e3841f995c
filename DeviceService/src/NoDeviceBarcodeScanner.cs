using System;

namespace DeviceService.Devices
{
    /// <summary>
    /// A barcode scanner whose driver can't be had here: the plainest scanner that finds no device.
    /// The constructor throws, and BarcodeScanner.Factory falls back to MockBarcodeScanner.
    /// </summary>
    public abstract class NoDeviceBarcodeScanner : DeviceAbstract, iBarcodeScanner
    {
        public event EventHandler<string> BarcodeScanned;

        protected NoDeviceBarcodeScanner(string deviceName)
        {
            throw new Exception($"No available {deviceName} detected, please connect scanner");
        }

        public void ScanBarcode(string barcode)
        {
            BarcodeScanned?.Invoke(this, barcode);
        }
    }

    /// <summary>
    /// The Newland FM430 barcode scanner, with no driver here (see NoDeviceBarcodeScanner).
    /// </summary>
    public class NewlandFM430 : NoDeviceBarcodeScanner
    {
        public NewlandFM430(bool enabled) : base("Newland FM430 Barcode Scanner")
        {
        }
    }

    /// <summary>
    /// The Jadak JE223 barcode scanner, with no driver here (see NoDeviceBarcodeScanner).
    /// </summary>
    public class JadakJE223 : NoDeviceBarcodeScanner
    {
        public JadakJE223() : base("Jadak JE223 Barcode Scanner")
        {
        }
    }
}
