/*
 * Contract for redeeming a promo code on a stored value account. Scanned barcodes and the
 * redemption outcome are each reported through events.
 */
using CreditHandler;
using SessionService;
using System;

namespace Kiosk.Ui.Activities
{
    public interface iStoredValueRedeemPromoActivity : iSessionActivity
    {
        void SetInfoTransaction(TransactionDto infoTransaction);

        event EventHandler<string> BarcodeScanned;
        event EventHandler<TransactionDto> RedeemPromoSuccess;
        event EventHandler<TransactionDto> RedeemPromoFailure;

        void Redeem(string promoCode);
    }
}
