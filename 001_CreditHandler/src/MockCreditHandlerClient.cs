using DeviceService.Devices;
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
        /// Saves the PROCESSING state first so the stored row reflects an in-flight payment, then
        /// sets the final status without saving it; the caller must persist the result.
        /// </summary>
        public void ProcessTransaction(TransactionDto transaction)
        {
            transaction.Status = CreditHandlerTransactionStatus.PROCESSING;
            transaction.SaveToDb();

            // Blocks the calling thread for half a second to imitate provider latency.
            Task.Delay(500).Wait();

            transaction.Status = outputStatus;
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
