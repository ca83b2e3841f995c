/*
 * Contract for looking up a stored value account. The account can be found by swipe, barcode,
 * fingerprint or terminal session. GetInfo, whose reload flag defaults to false, reports through
 * GetInfoSuccess or GetInfoFailure with the transaction.
 */
using CreditHandler;
using DeviceService.Devices;
using SessionService;
using System;

namespace Kiosk.Ui.Activities
{
    public interface iStoredValueActivity : iSessionActivity
    {
        TransactionDto Transaction { get; }

        void SetTransaction(TransactionDto transaction);

        event EventHandler<TransactionDto> GetInfoFailure;
        event EventHandler<TransactionDto> GetInfoSuccess;

        void NayaxTerminal_StartSession();
        void MagneticStripeReader_MagstripeScanned(object sender, CardData cardData);
        void BarcodeScanner_BarcodeScanned(object sender, string barcode);
        void FingerPrintScanner_FingerPrintScanned(object sender, FingerprintData fingerprintData);
        void GetInfo(bool reload = false);
        void SetOffline();
    }
}
