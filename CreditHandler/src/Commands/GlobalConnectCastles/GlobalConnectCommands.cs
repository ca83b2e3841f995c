using DeviceService.Helpers;
using System;
using System.Threading;

namespace CreditHandler.Commands.GlobalConnectCastles
{
    // Commands to the Castles terminal's GlobalConnect application. Its serial protocol can't be
    // had, so these are plain commands: they write no bytes, and the terminal fills in their
    // fields and completes them (ProcessResponse with its answer, or null when none came).

    public enum GCCastlesTransactionResult
    {
        /// <summary>
        /// No answer yet, or none came.
        /// </summary>
        NONE,
        SUCCESS,
        OFFLINE,
        HEARTBEAT,
        DECLINED
    }

    public enum GctSetting
    {
        OFFLINECC,
        RETRYINTERVAL,
        MAXRETRIES,
        PIGGYBACKRETRIES
    }

    public abstract class GlobalConnectCommand : iSerialCommand
    {
        private readonly ManualResetEventSlim completed = new ManualResetEventSlim();

        public event EventHandler<bool> CommandComplete;

        public virtual TimeSpan Timeout { get { return TimeSpan.FromSeconds(30); } }

        /// <summary>
        /// The terminal's last answer; null when none came.
        /// </summary>
        public byte[] Response { get; private set; }

        public byte[] GetCommand()
        {
            return new byte[0];
        }

        public bool ProcessResponse(byte[] response)
        {
            Response = response;
            completed.Set();
            CommandComplete?.Invoke(this, response != null);
            return true;
        }

        /// <summary>
        /// Waits up to Timeout for the terminal to complete the command; the answer, or null.
        /// </summary>
        public byte[] GetResponse()
        {
            completed.Wait(Timeout);
            return Response;
        }
    }

    /// <summary>
    /// Listens for what the terminal reports unasked: a card swipe (SUCCESS, with the stored-value
    /// card number or none for a credit card) or a HEARTBEAT with the terminal's status.
    /// </summary>
    public class SessionBeginCommand : GlobalConnectCommand
    {
        public GCCastlesTransactionResult Result { get; set; }
        public string StoredValueCardNumber { get; set; }
        public bool Offline { get; set; }
        public int PendingTransactions { get; set; }
        public string IpAddress { get; set; }
        public int CellularReception { get; set; }
    }

    public class GetSettingsCommand : GlobalConnectCommand
    {
        public GetSettingsCommand(object argument)
        {
        }

        public string SerialNumber { get; set; }
        public bool OfflineCC { get; set; }
        public int RetryInterval { get; set; }
        public int MaxRetries { get; set; }
        public int PiggybackRetries { get; set; }
    }

    public class SetSettingsCommand : GlobalConnectCommand
    {
        public SetSettingsCommand(GctSetting setting, int value)
        {
            Setting = setting;
            Value = value;
        }

        public GctSetting Setting { get; private set; }
        public int Value { get; private set; }
    }

    public class ResetCommand : GlobalConnectCommand
    {
    }

    /// <summary>
    /// A card sale of Amount on the terminal (0 clears a pending swipe); the customer pays at the
    /// terminal, so it waits longer.
    /// </summary>
    public class SaleTransactionCommand : GlobalConnectCommand
    {
        public SaleTransactionCommand(decimal amount)
        {
            Amount = amount;
        }

        public override TimeSpan Timeout { get { return TimeSpan.FromMinutes(2); } }

        public decimal Amount { get; private set; }
        public GCCastlesTransactionResult Result { get; set; }
        public string TransactionId { get; set; }
    }
}
