/*
 * Contract for a session activity that takes cash: it begins a transaction, turns bill acceptance
 * on and off, reports inserted bills and available credit, and checks out or times out.
 */
using CreditHandler;
using System;

namespace SessionService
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
