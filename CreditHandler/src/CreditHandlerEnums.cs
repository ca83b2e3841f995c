namespace CreditHandler
{
    /// <summary>
    /// Stored by name in Transactions.Status. SUCCESS and FAILURE are final (a declined card ends
    /// FAILURE); TIMEDOUT is set by the UI when it gives up waiting; OPENAUTH waits for a batch.
    /// </summary>
    public enum CreditHandlerTransactionStatus
    {
        SUBMITTED,
        PROCESSING,
        SUCCESS,
        FAILURE,
        OPENAUTH,
        CLOSEBATCH,
        TIMEDOUT
    }

    /// <summary>
    /// Stored by name in Transactions.TransactionType; AUTH_PURCHASE is the default.
    /// </summary>
    public enum TransactionType
    {
        AUTH_PURCHASE,
        BALANCE_INQUIRY,
        RELOAD,
        REDEEM_PROMO_CODE,
        REGISTER_TOKEN,
        UNREGISTER_TOKEN,
        REVERSAL,
        CLOSEBATCH
    }

    /// <summary>
    /// How the customer pays or identifies the account: a card swipe, cash, a token (the
    /// fingerprint's) or a barcode. Stored by name in Transactions.TransactionMethod.
    /// </summary>
    public enum TransactionMethod
    {
        NONE,
        CARD,
        CASH,
        TOKEN,
        BARCODE
    }

    public enum USATTerminalType
    {
        CARDSWIPE_PROXIMITY,
        ECOMMERCE
    }

    /// <summary>
    /// ePort Connect return codes the USAT client tests. Besides these, it reads 5 as a processed
    /// update, 3 as an untokenize of an unknown token and 0 as a temporary issue.
    /// </summary>
    public enum USATReturnCodeType
    {
        UCC_APPROVED = 1,
        UCC_SUCCESS = 2,
        AUTHENTICATION_FAILURE = 4,
        TOKENIZE_NOT_SUPPORTED = 6
    }

    public enum USATActionCodeType
    {
        ACTION_CODE_RESEND_WITH_NEW_TRAN_ID = 1
    }

    /// <summary>
    /// Sent to ePort Connect as its number.
    /// </summary>
    public enum CardReaderType
    {
        EPORTCONNECT_READER_RP350X = 1,
        EPORTCONNECT_READER_MAGTEK_EDYNAMO = 2
    }
}
