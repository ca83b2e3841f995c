/*
 * Declares a promo redemption activity: Redeem takes a promo code string, barcode scans arrive as
 * string events, and outcomes arrive as TransactionDto events.
 */
using CreditHandler;
using System;

namespace SessionService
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
