/*
 * Declares a stored-value session activity that holds a TransactionDto, exposes handlers for card,
 * barcode and fingerprint input, and reports GetInfo outcomes through success or failure events
 * carrying a TransactionDto.
 */
using CreditHandler;
using DeviceService.Devices;
using System;

namespace SessionService
{    
    public interface iStoredValueActivity : iSessionActivity
    {
        TransactionDto Transaction { get; }
        void SetTransaction(TransactionDto transaction);

        event EventHandler<TransactionDto> GetInfoFailure;
        event EventHandler<TransactionDto> GetInfoSuccess;
        
        void NayaxTerminal_StartSession();
        /// <summary>
        /// The signature matches EventHandler&lt;CardData&gt;, so this method can be subscribed
        /// directly to a device event.
        /// </summary>
        void MagneticStripeReader_MagstripeScanned(object sender, CardData cardData);
        void BarcodeScanner_BarcodeScanned(object sender, string barcode);
        void FingerPrintScanner_FingerPrintScanned(object sender, FingerprintData fingerprintData);
        void GetInfo(bool reload = false);
        void SetOffline();
    }
}
