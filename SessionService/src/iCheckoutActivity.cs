/*
 * Contract for a checkout activity that, besides checkout, offline and timeout handling, exposes
 * its card, barcode and fingerprint input handlers for callers to invoke directly.
 */
using CreditHandler;
using DeviceService.Devices;
using System;

namespace SessionService
{
    public interface iCheckoutActivity : iSessionActivity
    {
        event EventHandler<TransactionDto> CheckoutFailed;
        event EventHandler<TransactionDto> CheckoutSuccess;
        TransactionDto Transaction { get; }

        void Checkout();
        void MagneticStripeReader_MagstripeScanned(object sender, CardData cardData);
        void BarcodeScanner_BarcodeScanned(object sender, string barcode);
        void FingerPrintScanner_FingerPrintScanned(object sender, FingerprintData fingerprintData);
        void SetOffline();
        void SetTransactionTimedOut();
    }
}
