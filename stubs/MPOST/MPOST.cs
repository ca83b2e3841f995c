// Stand-in for the MEI/CPI MPOST bill acceptor SDK (MPOST.dll), which can't be had here: called
// members only; it reports no acceptor attached: Open throws, Connected stays false and no event
// is ever raised.
using System;
using System.IO;

namespace MPOST
{
    public enum DocumentType
    {
        None,
        Bill
    }

    public class Bill
    {
        internal Bill(double value)
        {
            Value = value;
        }

        public double Value { get; }
    }

    public class CashBoxCleanlinessEventArgs : EventArgs
    {
    }

    public class Acceptor
    {
        public event EventHandler OnConnected;
        public event EventHandler OnDisconnected;
        public event EventHandler OnCashBoxRemoved;
        public event EventHandler OnCashBoxAttached;
        public event EventHandler<CashBoxCleanlinessEventArgs> OnCashBoxCleanlinessDetected;
        public event EventHandler OnFailureDetected;
        public event EventHandler OnFailureCleared;
        public event EventHandler OnCheated;
        public event EventHandler OnJamDetected;
        public event EventHandler OnJamCleared;
        public event EventHandler OnStackerFull;
        public event EventHandler OnStackerFullCleared;
        public event EventHandler OnRejected;
        public event EventHandler OnReturned;
        public event EventHandler OnStackedWithDocInfo;

        public Acceptor()
        {
        }

        public bool Connected => false;

        public bool AutoStack { get; set; }

        public bool EnableAcceptance { get; set; }

        public string DeviceSerialNumber => string.Empty;

        public DocumentType DocType => DocumentType.None;

        /// <summary>
        /// The last bill stacked: none.
        /// </summary>
        public Bill Bill => null;

        /// <summary>
        /// The acceptor's bill table: empty, as no acceptor was read.
        /// </summary>
        public Bill[] BillValues => new Bill[0];

        /// <summary>
        /// Throws: there is no acceptor to connect to.
        /// </summary>
        public void Open(string port)
        {
            throw new IOException($"No bill acceptor answers on port {port}");
        }

        public void Close()
        {
        }

        public void SetBillValueEnables(ref bool[] enables)
        {
        }
    }
}
