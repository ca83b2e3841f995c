/*
 * Contract for adding cash to a stored value account. The account transaction is set by its own
 * method, and inserted bills, success and failure are each reported through an event carrying a
 * transaction.
 */
using CreditHandler;
using SessionService;
using System;

namespace Kiosk.Ui.Activities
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
