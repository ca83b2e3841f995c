/*
 * Contract for a cash checkout step: a transaction is begun, acceptance is switched on and off,
 * and inserted bills, success and failure are reported through events that carry the transaction.
 */
using CreditHandler;
using SessionService;
using System;

namespace Kiosk.Ui.Activities
{
    public interface iCashCheckoutActivity : iSessionActivity
    {
        event EventHandler<TransactionDto> CheckoutFailed;
        event EventHandler<TransactionDto> CheckoutSuccess;

        TransactionDto Transaction { get; }

        void BeginTransaction(TransactionDto transaction);
        void EnableAcceptance();
        void DisableAcceptance();
        decimal GetAvailableCredit();
        void Checkout();

        event EventHandler<TransactionDto> BillInserted;

        void SetTransactionTimedOut();
    }
}
