using DeviceService.Devices;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CreditHandler
{
    /// <summary>
    /// Test client that settles every transaction with a chosen status after a fixed delay; it
    /// never contacts a payment provider.
    /// </summary>
    public class MockCreditHandlerClient : iCreditHandlerClient
    {
        public string StoredValueName { get; private set; }
        private CreditHandlerTransactionStatus outputStatus;
        private iMagneticStripeReader msr;

        public MockCreditHandlerClient(iMagneticStripeReader msr)
        {
            StoredValueName = "Mock Stored Value";
            outputStatus = CreditHandlerTransactionStatus.SUCCESS;
            this.msr = msr;
        }

        public void SetTransactionOutputStatus(CreditHandlerTransactionStatus outputStatus)
        {
            this.outputStatus = outputStatus;
        }

        /// <summary>
        /// Records a new attempt first (PROCESSING, saved), so the stored row reflects an in-flight
        /// payment and the retry policy counts it, then settles with the chosen status and saves
        /// it. On SUCCESS it saves what a provider would have: a purchase's Sale, a reload's Reload
        /// row (each under a new TransactionId), and account info for a stored-value inquiry that
        /// has none.
        /// </summary>
        public void ProcessTransaction(TransactionDto transaction)
        {
            transaction.NewAttempt();

            // Blocks the calling thread for half a second to imitate provider latency.
            Task.Delay(500).Wait();

            if (outputStatus == CreditHandlerTransactionStatus.SUCCESS)
            {
                switch (transaction.TransactionType)
                {
                    case TransactionType.AUTH_PURCHASE:
                        transaction.TransactionId = Guid.NewGuid().ToString();
                        transaction.SaveSalesToDB();
                        break;
                    case TransactionType.RELOAD:
                        transaction.TransactionId = Guid.NewGuid().ToString();
                        transaction.SaveReloadToDB();
                        break;
                    case TransactionType.BALANCE_INQUIRY:
                        if (transaction.StoredValueInfo == null)
                        {
                            transaction.StoredValueInfo = new AccountInfo { AccountId = "Demo", Balance = 0m, Attributes = new Dictionary<string, string>() };
                        }
                        break;
                }
            }

            transaction.Status = outputStatus;
            transaction.SaveToDb();
        }

        /// <summary>
        /// Every card read is classified as cash, which makes cash-based tiered pricing apply to
        /// any swiped card.
        /// </summary>
        public void GetCardDataType(CardData cardData)
        {
            cardData.CardType = CardType.CASH;
        }

        public bool IsBarcodePayment(string barcode)
        {
            return false;
        }

        public void BatchTransactions(List<TransactionDto> transactions)
        {
        }

        public bool HasBarcodePayment()
        {
            return false;
        }

        public bool HasPromotionCodes()
        {
            return false;
        }

        public bool HasFingerprint()
        {
            return false;
        }

        public bool HasOfflineCC()
        {
            return false;
        }

        public bool HasNFC()
        {
            return false;
        }

        public bool DeviceDriven()
        {
            return false;
        }

        /// <summary>
        /// Account management is the only optional feature this client reports as available.
        /// </summary>
        public bool HasAccountManagement()
        {
            return true;
        }
    }
}
