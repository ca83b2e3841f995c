/*
 * Queues purchases, reloads and reversals, hands them to a pluggable client on background loops,
 * and keeps a local table of balances so stored-value cards can still be used offline. Start first
 * resubmits unfinished rows from the database through SubmitTransaction, which saves each one as
 * SUBMITTED and pushes it onto a concurrent stack. It then starts a supervisor task that keeps two
 * long-running loops alive. TransactionProcessor moves entries from the stack into the shared
 * working list, retires finished ones and passes the entries that GetPendingTransactions picks to
 * the client, while BatchProcessor periodically batches OPENAUTH entries. The loops call Client
 * directly, so SetCreditHandlerClient must run before Start. Local balances are stored under the
 * lowercase hex SHA256 of the card number and are read and changed by GetOfflineBalance,
 * PurchaseOffline, ReloadOffline and UpdateOfflineBalance.
 */
using DeviceService.Devices;
using Kiosk.Configuration;
using Kiosk.Database;
using NLog;
using DeviceService;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CreditHandler.Helpers;

namespace CreditHandler
{
    /// <summary>
    /// The cancellation source and scheduler below are static, so they are shared by every instance
    /// of this class, while the queues, settings and client belong to each instance.
    /// </summary>
    public class CreditHandlerService : iCreditHandlerService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created only in Start, so Stop must not be called before Start. Every loop waits on this
        /// token's WaitHandle, so Stop wakes them at once instead of after their sleep interval.
        /// </summary>
        private static CancellationTokenSource cts;
        private static TaskScheduler scheduler;
        /// <summary>
        /// Written by TransactionProcessor and read by BatchProcessor. It is updated only when the
        /// pending set is non-empty, and it then holds how many pending entries are offline.
        /// </summary>
        private int pendingProcessingCount;
        private const string SERVICE_NAME = "Credit Handler Service";

        private iDeviceService deviceService;

        /// <summary>
        /// Working list shared by both loops and by GetPendingTransactionsCount. Code that changes
        /// it locks on the list itself. An entry stays here from the moment it leaves the stack
        /// until its status becomes FAILURE, SUCCESS or TIMEDOUT, so OPENAUTH entries remain
        /// visible to BatchProcessor.
        /// </summary>
        private List<TransactionDto> transactions;
        /// <summary>
        /// Any thread may push here through SubmitTransaction. Only TransactionProcessor pops, one
        /// entry per tick.
        /// </summary>
        private ConcurrentStack<TransactionDto> inboundTransactions;

        /// <summary>
        /// These events are raised with ?. so having no subscribers is allowed. TransactionFailure
        /// comes from TransactionProcessor, PendingOfflineTransactions from BatchProcessor and
        /// OnPendingOfflineTransactions, and the others from the On... methods and
        /// ReverseTransaction.
        /// </summary>
        public event EventHandler<string> ClientFailure;
        public event EventHandler<string> TransactionFailure;
        public event EventHandler<string> TransactionReversed;
        public event EventHandler<string> PendingOfflineTransactions;
        public event EventHandler<string> AuthorizationFailure;
        
        /// <summary>
        /// Null until SetCreditHandlerClient is called. The pass-through methods and both loops
        /// dereference it directly.
        /// </summary>
        public iCreditHandlerClient Client { get; private set; }
        public bool OfflineSales { get; set; }
        public bool OfflineCCSales { get; set; }
        public decimal OfflineSalesDefaultBalance { get; set; }
        /// <summary>
        /// Zero means there is no limit. Otherwise an entry fails once NumberOfAttempts is greater
        /// than this value: with 3, an entry with 3 attempts is still eligible and one with 4 is
        /// failed.
        /// </summary>
        public int MaxNumberOfAttempts { get; set; }
        /// <summary>
        /// Counted in days. A value of zero or below turns off both the start-up age sweep and the
        /// per-tick age check.
        /// </summary>
        public int MaxLifetime { get; set; }
        /// <summary>
        /// Spacing between attempts for offline entries only. Online entries instead wait one
        /// second per attempt already made.
        /// </summary>
        public int RetryIntervalSeconds { get; set; }
        public CreditHandlerService(iDeviceService deviceService, KioskConfiguration kioskConfiguration)
        {
            this.deviceService = deviceService;

            OfflineSales = kioskConfiguration.CreditHandlerOfflineSales;
            OfflineCCSales = kioskConfiguration.CreditHandlerOfflineCreditCardSales;
            OfflineSalesDefaultBalance = kioskConfiguration.CreditHandlerOfflineSalesDefaultBalance;

            MaxNumberOfAttempts = kioskConfiguration.CreditHandlerMaxNumberOfAttempts;
            MaxLifetime = kioskConfiguration.CreditHandlerMaxLifetime;
            // The configured value is narrowed to int here.
            RetryIntervalSeconds = (int)kioskConfiguration.CreditHandlerRetryIntervalSeconds;

            transactions = new List<TransactionDto>();
            inboundTransactions = new ConcurrentStack<TransactionDto>();
        }

        public void Start()
        {
            // Runs synchronously before any loop exists, so every resumed transaction is already
            // on the stack when TransactionProcessor first ticks.
            InitTransactions();

            cts = new CancellationTokenSource();
            scheduler = TaskScheduler.Default;

            // The task started here is only a supervisor. The real work runs in the two tasks that
            // DoWork starts and restarts.
            Task.Factory.StartNew(() => DoWork(), cts.Token, TaskCreationOptions.LongRunning, scheduler);
        }

        public void Stop()
        {
            cts.Cancel();
        }

        public void SetCreditHandlerClient(iCreditHandlerClient client)
        {
            this.Client = client;
        }

        /// <summary>
        /// Copies the stored-value account data reported on a finished transaction into the local
        /// balance row, so later offline lookups see the server's figures. Nothing is written
        /// without a card number or when StoredValueInfo.Attributes is null. Errors are logged and
        /// swallowed, so a database failure never stops the processing loop.
        /// </summary>
        private void UpdateOfflineBalance(TransactionDto transaction)
        {
            try
            {
                if (!String.IsNullOrEmpty(transaction.GetStoredValueCardNumber()))
                {
                    using (SHA256 hasAlg = SHA256.Create())
                    {
                        using (EfDbContext db = new EfDbContext())
                        {
                            StringBuilder sb = new StringBuilder();
                            Encoding enc = Encoding.UTF8;

                            // Each of the 32 hash bytes becomes two lowercase hex characters,
                            // giving a 64-character key. GetOfflineBalance builds its key in
                            // exactly the same way, and both must stay identical or lookups will
                            // miss existing rows.
                            hasAlg.ComputeHash(enc.GetBytes(transaction.GetStoredValueCardNumber())).ToList().ForEach(x => sb.Append(x.ToString("x2")));
                            var hashString = sb.ToString();

                            // Rows are matched only by this hash; the card number itself is never
                            // stored.
                            var balance = db.Balances.Where(b => b.Hash == hashString).FirstOrDefault();

                            if (transaction.StoredValueInfo?.Attributes != null)
                            {
                                var json = JsonConvert.SerializeObject(transaction.StoredValueInfo.Attributes);

                                if (balance == null)
                                {
                                    balance = new Balance
                                    {
                                        Hash = hashString,
                                        AccountId = transaction.StoredValueInfo.AccountId,
                                        Amount = transaction.StoredValueInfo.Balance,
                                        Attributes = json,
                                        LastUpdated = DateTime.Now,
                                        Created = DateTime.Now
                                    };

                                    db.Balances.Add(balance);
                                }
                                else
                                {
                                    // changed only decides whether LastUpdated moves forward;
                                    // SaveChanges below is called either way.
                                    var changed = false;

                                    if (balance.AccountId != transaction.StoredValueInfo.AccountId)
                                    {
                                        balance.AccountId = transaction.StoredValueInfo.AccountId;
                                        changed = true;
                                    }

                                    if (balance.Amount != transaction.StoredValueInfo.Balance)
                                    {
                                        balance.Amount = transaction.StoredValueInfo.Balance;
                                        changed = true;
                                    }

                                    if (String.IsNullOrEmpty(balance.Attributes))
                                    {
                                        balance.Attributes = JsonConvert.SerializeObject(transaction.StoredValueInfo.Attributes);
                                        changed = true;
                                    }
                                    else if (balance.Attributes != json)
                                    {
                                        // Merges the two attribute sets, and the transaction's
                                        // values win. Stored keys missing from the transaction are
                                        // copied into the transaction's own dictionary, which
                                        // changes the DTO. Example: stored {a:1, b:2} and
                                        // transaction {a:3} give {a:3, b:2} in both the DTO and
                                        // the row.
                                        var attributes = JsonConvert.DeserializeObject<Dictionary<string, string>>(balance.Attributes);

                                        foreach (var a in attributes)
                                        {
                                            if (!transaction.StoredValueInfo.Attributes.TryGetValue(a.Key, out string v))
                                            {
                                                transaction.StoredValueInfo.Attributes[a.Key] = a.Value;
                                            }
                                        }

                                        balance.Attributes = JsonConvert.SerializeObject(transaction.StoredValueInfo.Attributes);

                                        changed = true;
                                    }

                                    if (changed)
                                    {
                                        balance.LastUpdated = DateTime.Now;
                                    }
                                }

                                // Saves the new row or the changed fields. When nothing changed,
                                // the context has nothing to write.
                                db.SaveChanges();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while attempting to record offline balance");
            }
        }

        /// <summary>
        /// Adds ReloadAmount to the local balance and writes the new total into the transaction's
        /// StoredValueInfo.Balance. Example: 10.00 + 5.00 stores 15.00. Returns false when
        /// GetOfflineBalance gives null (OfflineSales off, no card number, or an unknown card with
        /// a negative default) or when any step throws.
        /// </summary>
        public bool ReloadOffline(TransactionDto transaction)
        {
            bool success = false;

            try
            {
                // GetOfflineBalance loads the row through its own context, which is disposed
                // before this point, so the entity must be attached to this context before its
                // changes can be saved.
                var balance = GetOfflineBalance(transaction.GetStoredValueCardNumber());

                using (EfDbContext db = new EfDbContext())
                {
                    if (balance != null)
                    {
                        // Attaching puts the row in the Unchanged state. The property changes made
                        // afterwards are then found by change tracking when SaveChanges runs.
                        db.Balances.Attach(balance);

                        var currentBalance = balance.Amount + transaction.ReloadAmount;

                        logger.Info($"Local Account Balance - Incrementing Existing - {balance.Amount.ToString("C")} + {transaction.ReloadAmount.ToString("C")} = {currentBalance.ToString("C")}");

                        // The right-hand side is evaluated first. If StoredValueInfo is null, it
                        // throws before the balance is changed, and the catch makes the method
                        // return false.
                        balance.Amount = transaction.StoredValueInfo.Balance = currentBalance;
                        balance.LastUpdated = DateTime.Now;
                        db.SaveChanges();

                        success = true;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Unhandled exception has occurred while attempting to update offline balance from reload");
            }

            return success;
        }

        /// <summary>
        /// Looks up the local balance for a credential, or returns null when OfflineSales is off or
        /// the credential is empty.
        /// If no row exists and OfflineSalesDefaultBalance is 0 or more, a row with that default
        /// amount and an empty AccountId is created and saved at once. A negative default means
        /// unknown cards get null.
        /// </summary>
        public Balance GetOfflineBalance(string credential)
        {
            Balance balance = null;

            try
            {
                // With OfflineSales off, or with no credential, nothing is read or created and
                // null is returned.
                if (OfflineSales && !string.IsNullOrEmpty(credential))
                {
                    using (SHA256 hasAlg = SHA256.Create())
                    {
                        using (EfDbContext db = new EfDbContext())
                        {
                            StringBuilder sb = new StringBuilder();
                            Encoding enc = Encoding.UTF8;

                            hasAlg.ComputeHash(enc.GetBytes(credential)).ToList().ForEach(x => sb.Append(x.ToString("x2")));
                            var hashString = sb.ToString();

                            balance = db.Balances.Where(b => b.Hash == hashString).FirstOrDefault();

                            if (balance == null)
                            {
                                if (OfflineSalesDefaultBalance >= 0)
                                {
                                    logger.Info("Offline Balance not found, Setting temp balance to " + OfflineSalesDefaultBalance.ToString("c"));
                                    balance = new Balance
                                    {
                                        AccountId = String.Empty,
                                        Hash = hashString,
                                        Amount = OfflineSalesDefaultBalance,
                                        LastUpdated = DateTime.Now,
                                        Created = DateTime.Now
                                    };

                                    db.Balances.Add(balance);
                                    // Saved at once, so later lookups for this card find this row
                                    // instead of creating another default.
                                    db.SaveChanges();
                                }
                            }
                            else
                            {
                                logger.Info("Offline Balance found, current balance is " + balance.Amount.ToString("c"));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while Retreiving Offline Balance");
            }

            // Also null when the lookup or the save throws, because the exception is only logged.
            return balance;
        }

        /// <summary>
        /// Subtracts the grand total from the local balance and replaces StoredValueInfo with data
        /// built from the updated row. Nothing here checks the amount first, so the balance can go
        /// below zero: 3.00 - 5.00 stores -2.00. Returns false when no balance row is available or
        /// when a step throws.
        /// </summary>
        public bool PurchaseOffline(TransactionDto transaction)
        {
            bool success = false;

            try
            {
                var balance = GetOfflineBalance(transaction.GetStoredValueCardNumber());

                if (balance != null)
                {
                    using (EfDbContext db = new EfDbContext())
                    {
                        var total = transaction.GetGrandTotal();

                        logger.Info($"Reducing offline balance for this purchase {balance.Amount.ToString("c")} - {total.ToString("c")} = {(balance.Amount - total).ToString("c")}");
                        // The row came from a disposed context in GetOfflineBalance, so it is
                        // attached here before it is changed.
                        db.Balances.Attach(balance);
                        balance.Amount -= transaction.GetGrandTotal();
                        balance.LastUpdated = DateTime.Now;
                        db.SaveChanges();
                    }

                    transaction.StoredValueInfo = balance.ToAccountInfo();

                    success = true;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Unhandled exception has occurred while attempting to update offline balance from purchase");
            }

            return success;
        }

        /// <summary>
        /// At start-up, transactions left SUBMITTED or PROCESSING are failed if they are older than
        /// MaxLifetime days. The rest are reloaded as offline and resubmitted. Card reloads are
        /// picked up only when OfflineCCSales is on, cash reloads and reversals always, and
        /// purchases only when OfflineSales is on.
        /// </summary>
        private void InitTransactions()
        {
            var unprocessedDbTransactions = new List<Transaction>();
            // Status is stored as text in the database, so the enum names are compared as strings.
            var retryStatusStrings = new List<string>() { CreditHandlerTransactionStatus.SUBMITTED.ToString(), CreditHandlerTransactionStatus.PROCESSING.ToString() };

            using (EfDbContext db = new EfDbContext())
            {
                if (MaxLifetime > 0)
                {
                    // Example: with MaxLifetime 7, rows still SUBMITTED or PROCESSING with a date
                    // more than seven days before now are marked FAILURE. They are then left out
                    // of every query below because their status no longer matches.
                    var cutoff = DateTime.Now.AddDays(-MaxLifetime);
                    var tranMaxLifetimeList = db.Transactions.Where(x => retryStatusStrings.Contains(x.Status) && x.TransactionDate < cutoff).ToList();

                    if (tranMaxLifetimeList.Any())
                    {
                        logger.Info(string.Format("Marking {0} transactions as Failed that have exceeded Max Lifetime", tranMaxLifetimeList.Count));
                        tranMaxLifetimeList.ForEach(x => x.Status = CreditHandlerTransactionStatus.FAILURE.ToString());
                        db.SaveChanges();
                    }
                }

                if (OfflineCCSales)
                {
                    var tranOfflineReloadCCList = db.Transactions.Where(t => t.TransactionType == TransactionType.RELOAD.ToString() &&
                                                                             t.TransactionMethod == TransactionMethod.CARD.ToString() &&
                                                                             retryStatusStrings.Contains(t.Status)).ToList();
                    if (tranOfflineReloadCCList.Any())
                    {
                        logger.Info(string.Format("CreditHandlerService InitTransactions - There are {0} OfflineReloads (CASH) retrieved from DB for processing", tranOfflineReloadCCList.Count));
                        unprocessedDbTransactions.AddRange(tranOfflineReloadCCList);
                    }
                }

                var tranOfflineReloadCashList = db.Transactions.Where(t => t.TransactionType == TransactionType.RELOAD.ToString() &&
                                                                       t.TransactionMethod == TransactionMethod.CASH.ToString() &&
                                                                       retryStatusStrings.Contains(t.Status)).ToList();
                if (tranOfflineReloadCashList.Any())
                {
                    logger.Info(string.Format("CreditHandlerService InitTransactions - There are {0} OfflineReloads (CASH) retrieved from DB for processing", tranOfflineReloadCashList.Count));
                    unprocessedDbTransactions.AddRange(tranOfflineReloadCashList);
                }

                // Reversals are resumed whatever the offline settings are.
                var tranReversalList = db.Transactions.Where(t => t.TransactionType == TransactionType.REVERSAL.ToString() &&
                                                                  retryStatusStrings.Contains(t.Status)).ToList();
                unprocessedDbTransactions.AddRange(tranReversalList);

                if (OfflineSales)
                {
                    var tranOfflinePurchaseList = db.Transactions.Where(t => t.TransactionType == TransactionType.AUTH_PURCHASE.ToString() &&
                                                                        retryStatusStrings.Contains(t.Status)).ToList();
                    if (tranOfflinePurchaseList.Any())
                    {
                        logger.Info(string.Format("CreditHandlerService InitTransactions - There are {0} OfflineReloads (CASH) retrieved from DB for processing", tranOfflinePurchaseList.Count));
                        unprocessedDbTransactions.AddRange(tranOfflinePurchaseList);
                    }
                }

                if (unprocessedDbTransactions.Any())
                {
                    // Every resumed row is flagged Offline before it is converted.
                    // GetPendingTransactions then spaces its retries by RetryIntervalSeconds and
                    // applies the offline type rules.
                    unprocessedDbTransactions.ForEach(x => x.Offline = true);
                    var unprocessedTransactions = unprocessedDbTransactions.LoadFromDb();

                    // Links each resumed reload to the transaction it depends on. That transaction
                    // is taken from this batch first, then from the database in any status. If it
                    // cannot be found, the reload is failed, saved and dropped. ToList takes a
                    // copy of the list, so removing entries inside the loop is allowed.
                    foreach (var tran in unprocessedTransactions.Where(x => x.TransactionType == TransactionType.RELOAD && x.ReloadTransactionId != 0).ToList())
                    {
                        var dependentTransacton = unprocessedTransactions.Where(x => x.Id == tran.ReloadTransactionId).FirstOrDefault();

                        if (dependentTransacton == null)
                        {
                            var repoTran = db.Transactions.Where(t => t.Id == tran.ReloadTransactionId).FirstOrDefault();

                            if (repoTran != null)
                            {
                                dependentTransacton = repoTran.LoadFromDb();
                                tran.ReloadTransaction = dependentTransacton;
                            }
                            else
                            {
                                logger.Error(string.Format("InitTransactions - ID:{0} Credit Card reload missing dependent transaction - cannot continue", tran.Id));
                                tran.Status = CreditHandlerTransactionStatus.FAILURE;
                                tran.SaveToDb();
                                unprocessedTransactions.Remove(tran);
                            }
                        }
                        else
                        {
                            tran.ReloadTransaction = dependentTransacton;
                        }
                    }

                    // Each entry is saved as SUBMITTED again and pushed onto the stack. Because
                    // the stack is LIFO, the last one pushed enters the working list first.
                    unprocessedTransactions.ForEach(x => SubmitTransaction(x));
                }
            }
        }

        /// <summary>
        /// Supervisor loop that checks the two worker tasks about every 30 seconds. Any task not
        /// Running or WaitingToRun (for example Faulted or RanToCompletion) is replaced by a new
        /// one. An exception escaping TransactionProcessor therefore stops that processing for at
        /// most about 30 seconds.
        /// </summary>
        private void DoWork()
        {
            Task RunTransactions = null;
            Task CloseBatch = null;
            List<TaskStatus> _taskStatus = new List<TaskStatus> { TaskStatus.Running, TaskStatus.WaitingToRun };

            while (!cts.IsCancellationRequested)
            {
                if (RunTransactions == null || !_taskStatus.Contains(RunTransactions.Status))
                {
                    if (RunTransactions != null)
                        logger.Warn("CreditHandler RunTransactions Task is not running, Status:" + (RunTransactions == null ? "NULL" : RunTransactions.Status.ToString()) + ", Restarting Task...");

                    RunTransactions = Task.Factory.StartNew(() => TransactionProcessor(), cts.Token, TaskCreationOptions.LongRunning, scheduler);

                    logger.Info("CreditHandler RunTransactions Task started");
                }

                if (CloseBatch == null || !_taskStatus.Contains(CloseBatch.Status))
                {
                    if (CloseBatch != null)
                        logger.Warn("CreditHandler CloseBatch Task is not running, Status:" + (CloseBatch == null ? "NULL" : CloseBatch.Status.ToString()) + ", Restarting Task...");

                    CloseBatch = Task.Factory.StartNew(() => BatchProcessor(), cts.Token, TaskCreationOptions.LongRunning, scheduler);

                    logger.Info("CreditHandler CloseBatch Task started");
                }

                // Returns early when Stop cancels the token, so the while test ends the loop
                // without waiting the full 30 seconds.
                cts.Token.WaitHandle.WaitOne(new TimeSpan(0, 0, 30));
            }
        }

        /// <summary>
        /// Roughly every 10 minutes, hands all OPENAUTH entries to the client for batching and
        /// reports the offline backlog.
        /// </summary>
        private void BatchProcessor()
        {
            List<TransactionDto> openTransactions = new List<TransactionDto>();

            while (!cts.IsCancellationRequested)
            {
                try
                {
                    lock (transactions)
                    {
                        // A snapshot is taken under the lock and the client is called outside it,
                        // so a slow batch call never blocks TransactionProcessor from using the
                        // list.
                        openTransactions = transactions.Where(x => x != null && x.Status == CreditHandlerTransactionStatus.OPENAUTH).ToList();
                    }

                    if (openTransactions.Any())
                    {
                        // close each batch that has an open auth transaction in it
                        Client.BatchTransactions(openTransactions);

                        logger.Info($"CreditHandler - BatchProcesses - Processed {openTransactions.Count()} batches");
                    }

                    if (pendingProcessingCount > 0)
                    {
                        // Uses the count last written by TransactionProcessor, not a fresh count.
                        PendingOfflineTransactions?.Invoke(this, $"There are {pendingProcessingCount} offline transactions pending");
                    }

                    // try again querrying for what to do in 10 minutes
                    cts.Token.WaitHandle.WaitOne(TimeSpan.FromMinutes(10));
                }
                catch (Exception ex)
                {
                    // The 10-minute wait is inside the try, so after an exception the loop starts
                    // its next pass straight away.
                    logger.Error(ex, "Close Batches - An unhandled exception has occurred");
                }
            }
        }

        /// <summary>
        /// Main loop, about every 250 ms. It moves at most one inbound transaction into the working
        /// list, removes finished ones after updating balances and raising failure events, then
        /// gives eligible pending ones to the client. The stack makes inbound work LIFO: the most
        /// recent submission is taken first. Only this loop changes the working list, under its lock, so other threads can take a
        /// snapshot of it under the same lock.
        /// </summary>
        public void TransactionProcessor()
        {
            var completedStatuses = new List<CreditHandlerTransactionStatus>() { CreditHandlerTransactionStatus.FAILURE, CreditHandlerTransactionStatus.SUCCESS, CreditHandlerTransactionStatus.TIMEDOUT };

            while (!cts.IsCancellationRequested)
            {
                // At most one inbound entry enters per 250 ms tick. For example, 10 submissions
                // made at once need about 2.5 seconds to all reach the working list.
                if (inboundTransactions.TryPop(out TransactionDto inbound))
                {
                    lock (transactions)
                    {
                        transactions.Add(inbound);
                    }
                }

                if (transactions.Any())
                {
                    var doneTransactions = transactions.Where(x => x != null && completedStatuses.Contains(x.Status)).ToList();

                    if (doneTransactions.Any())
                    {
                        logger.Info($"{SERVICE_NAME} - TransactionProcessor - There are {doneTransactions.Count()} finished transactions that are being removed");

                        doneTransactions.ForEach(x =>
                        {
                            logger.Info($"{SERVICE_NAME} - Transaction Id: {x.Id} Type: {x.TransactionType.ToString()}");
                        });

                        // Runs for every finished entry, failures included. UpdateOfflineBalance
                        // itself skips entries that have no card number or no attributes.
                        if (OfflineSales)
                        {
                            doneTransactions.ForEach(x =>
                            {
                                UpdateOfflineBalance(x);
                            });
                        }

                        doneTransactions.Where(x => x.Status == CreditHandlerTransactionStatus.FAILURE).ToList().ForEach(x =>
                        {
                            TransactionFailure?.Invoke(this, $"Transaction ID: {x.Id} {x.TransactionType.ToString()} Failed, Attempts: {x.NumberOfAttempts}, Offline: {(x.Offline ? "Yes" : "No")}, PaymentType: {x.TransactionMethod.ToString()}, AccountId: {x.StoredValueInfo?.AccountId}, Insufficient Funds: {(x.InsufficientFunds ? "Yes" : "No")}, Detail: {x.TransactionResult}");
                        });

                        // Finished entries are removed only after the balance updates and events
                        // above, so a failure event still describes an entry that was in the list.
                        lock (transactions)
                        {
                            doneTransactions.ForEach(x => transactions.Remove(x));
                        }
                    }

                    List<TransactionDto> pendingTransactions;
                    lock (transactions)
                    {
                        // GetPendingTransactions reads the list and may mark entries FAILURE, so
                        // it is called only while the lock is held.
                        pendingTransactions = GetPendingTransactions();
                    }

                    if (pendingTransactions.Any())
                    {
                        logger.Info($"{SERVICE_NAME} - TransactionProcessor - There are {pendingTransactions.Count()} submitted transactions that are pending processing");
                        pendingProcessingCount = pendingTransactions.Where(x => x.Offline).Count();

                        pendingTransactions.ForEach(x =>
                        {
                            logger.Info($"{SERVICE_NAME} - Transaction Id: {x.Id} Type: {x.TransactionType.ToString()}");
                        });

                        // Each client call runs on this loop's thread, one after another, so a
                        // slow client delays the next tick.
                        pendingTransactions.ForEach(x => Client.ProcessTransaction(x));
                    }
                }

                cts.Token.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(250));
            }
        }

        /// <summary>
        /// The status is set and saved before the push, so a restart before processing still finds
        /// the row as SUBMITTED and InitTransactions resumes it.
        /// </summary>
        public void SubmitTransaction(TransactionDto transaction)
        {
            using (EfDbContext db = new EfDbContext())
            {
                transaction.Status = CreditHandlerTransactionStatus.SUBMITTED;
                transaction.SaveToDb();

                inboundTransactions.Push(transaction);
            }
        }

        /// <summary>
        /// These pass-throughs require Client to be set and return whatever the client reports.
        /// </summary>
        public bool IsBarcodePayment(string barcode)
        {
            return Client.IsBarcodePayment(barcode);
        }

        public bool HasBarcodePayment()
        {
            return Client.HasBarcodePayment();
        }

        public bool HasPromotionCodes()
        {
            return Client.HasPromotionCodes();
        }

        public bool HasFingerprint()
        {
            return Client.HasFingerprint();
        }

        public bool HasNFC()
        {
            return Client.HasNFC();
        }


        /// <summary>
        /// The client fills cardData.CardType in place. The method returns true for any type other
        /// than Unknown.
        /// </summary>
        public bool GetCardDataType(CardData cardData)
        {
            Client.GetCardDataType(cardData);
            return cardData.CardType != CardType.Unknown;
        }

        /// <summary>
        /// For one particular client type the count comes from the terminal device; otherwise the
        /// working list is counted under its lock. Counting this way can also mark entries FAILURE
        /// and save them, because GetPendingTransactions does so while it selects.
        /// </summary>
        public int GetPendingTransactionsCount()
        {
            if (Client is CastlesPay)
            {
                return deviceService.GetDevice<iCastlesTerminal>().PendingTransactions;
            }

            lock (transactions)
            {
                return GetPendingTransactions().Count;
            }
        }

        /// <summary>
        /// Callers must hold the lock on transactions. Only SUBMITTED entries are considered,
        /// oldest TransactionDate first, so the returned list keeps that order. Entries that are
        /// too old, have too many attempts, are offline balance inquiries, or are offline card
        /// purchases the client cannot handle are set to FAILURE and saved. The next tick then
        /// removes them as finished.
        /// </summary>
        private List<TransactionDto> GetPendingTransactions()
        {
            List<TransactionDto> pendingTransactions = new List<TransactionDto>();

            foreach (var transaction in transactions.Where(x => x.Status == CreditHandlerTransactionStatus.SUBMITTED).OrderBy(x => x.TransactionDate))
            {
                // If 0 do not cancel this transaction based upon number of attempts
                if (MaxNumberOfAttempts == 0 || transaction.NumberOfAttempts <= MaxNumberOfAttempts)
                {
                    // if MaxLifetime is not 0 then fail transaction if exceed that timeframe
                    if (MaxLifetime > 0)
                    {
                        // Example: with MaxLifetime 2, an entry dated three days ago is failed
                        // here even if attempts remain.
                        if (transaction.TransactionDate < DateTime.Now.AddDays(-MaxLifetime))
                        {
                            logger.Error($"{SERVICE_NAME} - Transaction Id: {transaction.Id} has exceeded MaxLifetime and is not eligible to be attempted again {transaction.Offline}");
                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                            transaction.SaveToDb();
                            continue;
                        }
                    }

                    // ONLINE transaction
                    if (!transaction.Offline)
                    {
                        // Increase retry interval by transaction.NumberOfAttempts in seconds
                        if (transaction.LastAttempt.AddSeconds((1 * transaction.NumberOfAttempts)) < DateTime.Now)
                        {
                            pendingTransactions.Add(transaction);
                        }
                    }
                    else if (transaction.Offline)
                    {
                        //Pre-existing Offline Balance enquiary model which we don't need anymore
                        if (transaction.TransactionType == TransactionType.BALANCE_INQUIRY)
                        {
                            // The entry is failed, but the code below still runs for it. Its type
                            // matches none of the branches there, so it is never added to the
                            // pending list.
                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                            transaction.SaveToDb();

                            logger.Info("Credit Handler Service - Transaction Processor - Removing Offline Balance Inquiry");
                        }

                        // Example: with RetryIntervalSeconds 60, an offline entry last tried at
                        // 10:00:00 becomes eligible after 10:01:00.
                        if (transaction.LastAttempt.AddSeconds(RetryIntervalSeconds) < DateTime.Now)
                        {
                            // Process this transaction offline because the configuration has been set as such
                            if (transaction.TransactionType == TransactionType.RELOAD || transaction.TransactionType == TransactionType.REVERSAL)
                            {
                                pendingTransactions.Add(transaction);
                            }
                            else if (transaction.TransactionType == TransactionType.AUTH_PURCHASE)
                            {
                                // If we have a stored value card number then one of the loal card processors has this transaction
                                if (!string.IsNullOrEmpty(transaction.GetStoredValueCardNumber()))
                                {
                                    // If we have no pending updates (aka RELOADS) for this card then we can process this purchase
                                    if (!transactions.Where(x => x.TransactionType == TransactionType.RELOAD &&
                                                            x.GetStoredValueCardNumber() == transaction.GetStoredValueCardNumber() &&
                                                            x.ReloadTransactionId != transaction.Id).ToList().Any())
                                    {
                                        logger.Warn($"{SERVICE_NAME} - Transaction Id: {transaction.Id} - no pending reloads in queue, safe to add");
                                        pendingTransactions.Add(transaction);
                                    }
                                }
                                else if (this.Client.HasOfflineCC())
                                {
                                    logger.Info($"{SERVICE_NAME} - Transaction Id: {transaction.Id} - offline credit card transaction processing is enabled, safe to add");
                                    pendingTransactions.Add(transaction);
                                }
                                // Else we are either an external client and CC offline (client does not have this enabled) or we were a local transaction originally offline with #1 configuration
                                else
                                {
                                    logger.Info("Credit Handler Service - Transaction Processor - Removing Credit transaction marked as offline");
                                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                    transaction.SaveToDb();
                                }
                            }
                        }
                    }
                    else
                    {
                        logger.Error($"{SERVICE_NAME} - Transaction Id: {transaction.Id} is not eligible to be attempted again Offline: {transaction.Offline}");
                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        transaction.SaveToDb();
                    }
                }
                else
                {
                    logger.Error($"{SERVICE_NAME} - Transaction Id: {transaction.Id} has exceeded max number of retries. (Num# {transaction.NumberOfAttempts} Max# {MaxNumberOfAttempts})");
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    transaction.SaveToDb();
                }
            }

            return pendingTransactions;
        }

        /// <summary>
        /// Decides whether a transaction may go offline, and resets and recomputes
        /// InsufficientFunds as it goes. Without a Credit swipe, purchases are allowed when
        /// OfflineSales is on, even with insufficient funds, which are only flagged, and cash
        /// reloads are always allowed. With a Credit swipe, both the client and the OfflineCCSales
        /// setting must allow offline card processing.
        /// </summary>
        public bool CanRunOffline(TransactionDto transaction)
        {
            bool canRunOffline = false;

            // Reset first so a value left from an earlier check cannot carry over when the
            // purchase path below is not taken.
            transaction.InsufficientFunds = false;

            // Only support offline if it's not a card transaction
            if (!transaction.CardSwipes.Where(x => x.CardType == CardType.Credit).Any())
            {
                if (transaction.TransactionType == TransactionType.AUTH_PURCHASE && OfflineSales)
                {
                    var balance = GetOfflineBalance(transaction.GetStoredValueCardNumber());

                    // Example: a balance of 4.00 against a 5.00 total sets InsufficientFunds but
                    // still allows offline processing. A missing balance row is flagged in the
                    // same way.
                    if (balance == null || balance.Amount < transaction.GetGrandTotal())
                    {
                        transaction.InsufficientFunds = true;
                    }

                    canRunOffline = true;
                }
                else if (transaction.TransactionType == TransactionType.RELOAD && transaction.TransactionMethod == TransactionMethod.CASH)
                {
                    canRunOffline = true;
                }
            }
            else if (Client.HasOfflineCC() && OfflineCCSales)
            {
                if (transaction.TransactionType == TransactionType.AUTH_PURCHASE)
                {
                    canRunOffline = true;
                }
                else if (transaction.TransactionType == TransactionType.RELOAD && transaction.TransactionMethod == TransactionMethod.CARD)
                {
                    canRunOffline = true;
                }
            }

            return canRunOffline;
        }

        public string GetStoredValueName()
        {
            return Client.StoredValueName;
        }

        /// <summary>
        /// The On... methods raise their event and hand the message back, so a caller can raise and
        /// return the text in one expression.
        /// </summary>
        public string OnAuthorizationFailure(string errorMessage)
        {
            AuthorizationFailure?.Invoke(this, errorMessage);
            return errorMessage;
        }

        public string OnClientFailure(string errorMessage)
        {
            ClientFailure?.Invoke(this, errorMessage);
            return errorMessage;
        }

        /// <summary>
        /// The parameter hides the field of the same name, so the message uses the count passed in,
        /// not the one kept by TransactionProcessor.
        /// </summary>
        public string OnPendingOfflineTransactions(int pendingProcessingCount)
        {
            var message = $"There are {pendingProcessingCount} offline transactions pending";
            PendingOfflineTransactions?.Invoke(this, message);
            return message;
        }

        /// <summary>
        /// Only raises TransactionReversed. Neither the queue nor any stored status is changed
        /// here.
        /// </summary>
        public void ReverseTransaction(string message)
        {
            TransactionReversed?.Invoke(this, message);
        }
    }
}
