/*
 * Raises BarcodeScanned with a barcode given by the caller, so code can run without a scanner.
 * OnBarcodeScanned supplies a default barcode.
 */
using System;

namespace DeviceService.Devices
{
    public class MockBarcodeScanner : DeviceAbstract, iBarcodeScanner
    {
        public event EventHandler<string> BarcodeScanned;

        public void OnBarcodeScanned(string barcode = "0123456789101")
        {
            BarcodeScanned?.Invoke(this, barcode);
        }

        public void ScanBarcode(string barcode)
        {
            BarcodeScanned?.Invoke(this, barcode);
        }
    }
}
