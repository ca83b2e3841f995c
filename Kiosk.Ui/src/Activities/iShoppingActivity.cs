/*
 * Contract for the shopping step. Products are added, optionally with the barcode they were
 * scanned from, and card read errors are raised as events.
 */
using Kiosk.Database;
using DeviceService.Devices;
using SessionService;
using System;

namespace Kiosk.Ui.Activities
{
    public interface iShoppingActivity : iSessionActivity
    {
        event EventHandler<CardReadErrorTypes> CardReadError;

        void AddItem(Product product, string scannedBarcode = null);
        void BarcodeScanner_BarcodeScanned(object sender, string barcode);
    }
}
