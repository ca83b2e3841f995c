/*
 * Session activity that adds and removes products, including ones from scanned barcodes.
 */
using DeviceService.Devices;
using Kiosk.Database;

namespace SessionService
{
    public interface iShoppingActivity : iSessionActivity
    {
        void AddItem(Product product, string scannedBarcode = null);
        void RemoveItem(Product product);
        void BarcodeScanner_BarcodeScanned(object sender, string barcode);
    }
}
