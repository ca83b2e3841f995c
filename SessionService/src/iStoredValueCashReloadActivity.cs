/*
 * Declares a cash reload activity that is given an info transaction, exposes a decimal reload
 * total, and reports bill insertions and reload outcomes through TransactionDto events.
 */
using CreditHandler;
using System;

namespace SessionService
{
    public interface iStoredValueCashReloadActivity : iSessionActivity
    {
        void SetInfoTransaction(TransactionDto infoTransaction);

        event EventHandler<TransactionDto> BillInserted;
        event EventHandler<TransactionDto> CashReloadSuccess;
        event EventHandler<TransactionDto> CashReloadFailure;

        void Reload();
        decimal GetTotalReloadAmount();
        void EndReload();
        void SetOffline();
    }
}
