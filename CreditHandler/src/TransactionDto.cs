/*
 * Holds one payment's state in memory between the reader, the credit handler and the database row
 * that the extension methods save and load. A new instance starts with an empty CardSwipes list,
 * the current local time as TransactionDate, Offline false and Id 0. With Id 0, SaveToDb inserts a
 * row and then stores the generated key, so later saves update that same row. Status is the only
 * property that notifies: its setter raises PropertyChanged only when the value really changes.
 */
using DeviceService.Devices;
using Kiosk.Database;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CreditHandler
{
    public class TransactionDto
    {
        private CreditHandlerTransactionStatus _status;
        /// <summary>
        /// SaveToDb keeps this in step with the database key, and LoadFromDb sets it from the row.
        /// </summary>
        public int Id = 0;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public TransactionDto()
        {
            CardSwipes = new List<CardData>();
            TransactionDate = DateTime.Now;
            Offline = false;
        }

        #region Properties

        public CreditHandlerTransactionStatus Status
        {
            get
            {
                return _status;
            }
            set
            {
                // Assigning the current status again raises no event, for example when NewAttempt
                // sets PROCESSING on a transaction that is already processing.
                if (value != _status)
                {
                    _status = value;
                    OnPropertyChanged("Status");
                }
            }
        }

        public string TransactionId { get; set; }
        public string TransactionId2 { get; set; }
        public DateTime TransactionDate { get; set; }
        public TransactionType TransactionType { get; set; }
        public TransactionMethod TransactionMethod { get; set; }
        public List<CardData> CardSwipes { get; set; }
        public string Barcode { get; set; }
        public string Token { get; set; }
        public string TokenIdentity { get; set; }
        public decimal ReloadAmount { get; set; }
        /// <summary>
        /// This is the local database Id of the paying transaction; SaveReloadToDB looks up that
        /// row to record its provider transaction ID.
        /// </summary>
        public int ReloadTransactionId { get; set; }
        public TransactionDto ReloadTransaction { get; set; }
        public Sale Sale { get; set; }
        public string TransactionData { get; set; }
        public string TransactionResult { get; set; }
        public AccountInfo StoredValueInfo { get; set; }

        public bool Offline { get; set; }
        public string PromoCode { get; set; }
        public bool InsufficientFunds { get; set; }
        /// <summary>
        /// NewAttempt increments this and stamps LastAttempt on each try.
        /// </summary>
        public int NumberOfAttempts { get; set; }
        public DateTime LastAttempt { get; set; }

        #endregion Properties
    }

    /// <summary>
    /// Saved as JSON in the row's StoredValueInfo column; Attributes stays null unless it is set.
    /// </summary>
    public class AccountInfo
    {
        public string AccountId { get; set; }
        public decimal Balance { get; set; }
        public string Email { get; set; }
        public Dictionary<string, string> Attributes { get; set; }
    }
}
