/*
 * Contract for reloading a stored value account by card. The account transaction and the reload
 * amount are set by separate methods, a valid swipe and card read errors have their own events,
 * and the outcome comes through success or failure events.
 */
using CreditHandler;
using DeviceService.Devices;
using SessionService;
using System;

namespace Kiosk.Ui.Activities
{
    public interface iStoredValueCreditReloadActivity : iSessionActivity
    {
        void SetInfoTransaction(TransactionDto transaction);
        void SetReloadAmount(decimal reloadAmount);
        void Reload();

        event EventHandler<TransactionDto> CreditReloadSuccess;
        event EventHandler<TransactionDto> CreditReloadFailure;
        event EventHandler ValidMsrSwipe;
        event EventHandler<CardReadErrorTypes> CardReadError;

        TransactionDto Transaction { get; }

        void SetOffline();
        void SetTransactionTimedOut();
    }
}
