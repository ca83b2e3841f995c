/*
 * Declares a credit reload activity; because Reload takes no arguments, the info transaction and
 * amount must be supplied through the setters first.
 */
using CreditHandler;
using DeviceService.Devices;
using System;

namespace SessionService
{
    public interface iStoredValueCreditReloadActivity : iSessionActivity
    {
        void SetInfoTransaction(TransactionDto transaction);
        void SetReloadAmount(decimal reloadAmount);

        void Reload();

        TransactionDto Transaction { get; }
        event EventHandler<TransactionDto> CreditReloadSuccess;
        event EventHandler<TransactionDto> CreditReloadFailure;
        /// <summary>
        /// This event carries no payload, unlike the TransactionDto events.
        /// </summary>
        event EventHandler ValidMsrSwipe;
        void SetOffline();
        void SetTransactionTimedOut();
    }
}
