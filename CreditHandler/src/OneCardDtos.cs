/*
 * Plain request and response shapes with no behaviour of their own: login and logout, a pre-init
 * call carrying a session and a time, an inquiry and a money vend, and the response that comes
 * back. A ResponseDTO carries a textual Status, a ResponseStatusDTO whose Errors array lists
 * per-field ErrorDTO entries, and a ResultDTO with a pass flag, status code and message, two
 * balances, units, a special field and receipt text. Every member is a public auto-property, so a
 * new instance holds null strings and arrays, zero numbers, false flags and DateTime.MinValue
 * until each is set.
 */
using NLog;
using System;

namespace CreditHandler
{
    public class LoginDTO
    {
        public string OperatorID { get; set; }
        public string PIN { get; set; }
        public string TerminalID { get; set; }
        public int OriginID { get; set; }
        public int TerminalType { get; set; }
        public int ExpiredInMinutes { get; set; }
    }
    public class LogoutDTO
    {
        public string OperatorID { get; set; }
        public string SessionID { get; set; }
    }

    public class PreInitDTO
    {
        public DateTime TranDateTime { get; set; }
        public string SessionID { get; set; }
    }

    /// <summary>
    /// InquiryDTO and VendMoneyDTO share the session, customer, account, transaction type, bill
    /// type, amount, time, async flag, transaction ID and card entry fields; the vend adds
    /// ProcessingType, Units and UnitMode, and the inquiry adds SpField and ReturnPicture.
    /// </summary>
    public class InquiryDTO
    {
        public string SessionID { get; set; }
        public int CustomerNumber { get; set; }
        public string AccountID { get; set; }
        public int AccountType { get; set; }
        public string TranType { get; set; }
        public int BillType { get; set; }
        public decimal Amount { get; set; }
        public DateTime TranDateTime { get; set; }
        public int SpField { get; set; }
        public bool IsAsync { get; set; }
        public string OneCardTransID { get; set; }
        public bool ReturnPicture { get; set; }
        public int CardEntry { get; set; }
    }

    public class VendMoneyDTO
    {
        public string SessionID { get; set; }
        public int CustomerNumber { get; set; }
        public string AccountID { get; set; }
        public int AccountType { get; set; }
        public string TranType { get; set; }
        public string ProcessingType { get; set; }
        public string OneCardTransID { get; set; }
        public int BillType { get; set; }
        public decimal Amount { get; set; }
        public int Units { get; set; }
        public bool UnitMode { get; set; }
        public DateTime TranDateTime { get; set; }
        public bool IsAsync { get; set; }
        public int CardEntry { get; set; }
    }

    /// <summary>
    /// The account fields sit beside the nested ResponseStatus and Result, and each nested object
    /// stays null unless it is assigned.
    /// </summary>
    public class ResponseDTO
    {
        public string Status { get; set; }
        public ResponseStatusDTO ResponseStatus { get; set; }
        public bool IsCompleted { get; set; }
        public ResultDTO Result { get; set; }
        public string OneCardTransID { get; set; }
        public string StandardAccountID { get; set; }
        public string DisplayAccountID { get; set; }
        public string DisplayAccountType { get; set; }
        public string AccountFullName { get; set; }
        public string AccountPreferredName { get; set; }
    }

    public class ResponseStatusDTO
    {
        public string ErrorCode { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
        public ErrorDTO[] Errors { get; set; }
    }

    public class ErrorDTO
    {
        public string ErrorCode { get; set; }
        public string FieldName { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Status here is an int, while ResponseDTO.Status is a string. The balances are decimal, so
    /// cents stay exact.
    /// </summary>
    public class ResultDTO
    {
        public bool TransactionPass { get; set; }
        public int Status { get; set; }
        public string StatusMessage { get; set; }
        public decimal BalancePlusCredit { get; set; }
        public decimal BalanceNoCredit { get; set; }
        public int Units { get; set; }
        public string SpecialFieldLabel { get; set; }
        public string SpecialFieldValue { get; set; }
        public string Receipt { get; set; }
        public bool SpecialFieldIsDescriptionValueMoneyAmount { get; set; }
    }
}
