using DeviceService.Devices;
using Kiosk.Database;
using System;

namespace CreditHandler
{
    /// <summary>
    /// The credit handler as the UI, the alert service and the middleware see it: a queue of
    /// transactions worked by the client the factory picked, the local (offline) balances, and
    /// the alerts the alert service listens to.
    /// </summary>
    public interface iCreditHandlerService
    {
        event EventHandler<string> ClientFailure;
        event EventHandler<string> TransactionFailure;
        event EventHandler<string> TransactionReversed;
        event EventHandler<string> PendingOfflineTransactions;
        event EventHandler<string> AuthorizationFailure;

        iCreditHandlerClient Client { get; }

        void Start();
        void Stop();
        void SetCreditHandlerClient(iCreditHandlerClient client);
        void SubmitTransaction(TransactionDto transaction);
        bool ReloadOffline(TransactionDto transaction);
        bool PurchaseOffline(TransactionDto transaction);
        bool CanRunOffline(TransactionDto transaction);
        Balance GetOfflineBalance(string credential);
        bool IsBarcodePayment(string barcode);
        bool HasBarcodePayment();
        bool HasPromotionCodes();
        bool HasFingerprint();
        bool HasNFC();
        /// <summary>
        /// Lets the client set cardData.CardType; false when it could not tell the card's type.
        /// </summary>
        bool GetCardDataType(CardData cardData);
        int GetPendingTransactionsCount();
        string GetStoredValueName();
        string OnAuthorizationFailure(string errorMessage);
        string OnClientFailure(string errorMessage);
        string OnPendingOfflineTransactions(int pendingProcessingCount);
        void ReverseTransaction(string message);
    }
}
