using DeviceService.Devices;
using System;
using System.Collections.Generic;

namespace CreditHandler
{
    /// <summary>
    /// A payment provider. ProcessTransaction takes a SUBMITTED transaction and leaves it SUCCESS,
    /// FAILURE or OPENAUTH, or SUBMITTED again to be retried.
    /// </summary>
    public interface iCreditHandlerClient
    {
        string StoredValueName { get; }
        void ProcessTransaction(TransactionDto transaction);
        void GetCardDataType(CardData cardData);
        bool IsBarcodePayment(string barcode);
        void BatchTransactions(List<TransactionDto> transactions);
        bool HasBarcodePayment();
        bool HasPromotionCodes();
        bool HasFingerprint();
        bool HasOfflineCC();
        bool HasNFC();
        bool DeviceDriven();
        bool HasAccountManagement();
    }

    /// <summary>
    /// A client whose payment terminal reads the cards itself and reports each swipe.
    /// </summary>
    public interface iCreditHandlerSwipe
    {
        event EventHandler<CardData> CardSwiped;
        void ClearCardSwipe();
    }
}
