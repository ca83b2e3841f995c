/*
 * Contract for a checkout step. The swipe, barcode and fingerprint handlers are public so a caller
 * can wire them to device events, and results arrive through the success, failure and card read
 * error events.
 */
using CreditHandler;
using DeviceService.Devices;
using SessionService;
using System;

namespace Kiosk.Ui.Activities
{
    public interface iCheckoutActivity : iSessionActivity
    {
        event EventHandler<TransactionDto> CheckoutFailed;
        event EventHandler<TransactionDto> CheckoutSuccess;
        event EventHandler<CardReadErrorTypes> CardReadError;

        TransactionDto Transaction { get; }

        void Checkout();
        void MagneticStripeReader_MagstripeScanned(object sender, CardData cardData);
        void BarcodeScanner_BarcodeScanned(object sender, string barcode);
        void FingerPrintScanner_FingerPrintScanned(object sender, FingerprintData fingerprintData);
        void SetOffline();
        void SetTransactionTimedOut();
    }
}
