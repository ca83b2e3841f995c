/*
 * Connects the kiosk's credit handling to a payment terminal reached through iCastlesTerminal. On
 * construction it sets a command delay of 200 and reads the terminal's settings in the background,
 * then sends back any value that differs from the kiosk configuration. It also registers a
 * session-begin runner command, whose completions report either card swipes (raised through
 * CardSwiped) or heartbeats, and starts a long-running loop that marks the terminal offline when
 * heartbeats stop. ProcessTransaction routes each TransactionDto by type: card purchases with a
 * positive total go to the terminal through Purchase, stored value work goes to the heartland
 * object, and reloads go through Reload, which may first submit a dependent card purchase via
 * creditHandlerService. The terminal status fields Offline, IpAddress and CellularReception on
 * castlesTerminal are written both by the heartbeat handler and by the watchdog loop.
 */
using DeviceService.Devices;
using DeviceService.Helpers;
using Kiosk.Configuration;
using Kiosk.Database;
using NLog;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CreditHandler.Commands.GlobalConnectCastles;

namespace CreditHandler
{
    /// <summary>
    /// Implements both the client and swipe interfaces; the capability queries at the end return
    /// fixed answers rather than asking the terminal.
    /// </summary>
    public class CastlesPay : iCreditHandlerClient, iCreditHandlerSwipe
    {
        private readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Every terminal command is submitted here, and it holds the status fields (serial number,
        /// offline flag, IP address, pending count, reception) that this class compares and
        /// overwrites.
        /// </summary>
        private readonly iCastlesTerminal castlesTerminal;
        private readonly iCreditHandlerService creditHandlerService;
        private readonly KioskConfiguration kioskConfiguration;
        /// <summary>
        /// Handles stored value purchases, balance inquiries, reversals, promo codes and reload
        /// sending, and answers barcode checks.
        /// </summary>
        private readonly Heartland heartland;
        /// <summary>
        /// Holds the task running RunHeartbeat; that loop ends only when cts is cancelled.
        /// </summary>
        private Task heartbeatsWorker;

        /// <summary>
        /// Shared by the heartbeat loop, which checks it on each pass and waits on its wait handle,
        /// so cancelling both stops the loop and cuts the current wait short.
        /// </summary>
        private CancellationTokenSource cts;

        /// <summary>
        /// Raised from the session-begin completion: stored value swipes carry the card number in
        /// Track2, credit swipes carry only the card type and the text "Credit".
        /// </summary>
        public event EventHandler<CardData> CardSwiped;

        /// <summary>
        /// Copied once from heartland in the constructor, so a later change on heartland is not
        /// reflected here.
        /// </summary>
        public string StoredValueName { get; private set; }

        private TaskScheduler scheduler = TaskScheduler.Default;

        /// <summary>
        /// Written by the heartbeat branch of SessionBeginCommand_CommandComplete and read by
        /// RunHeartbeat; DateTime.MinValue means no heartbeat has arrived yet.
        /// </summary>
        private DateTime LastHeartbeat;

        /// <summary>
        /// All fields are assigned before Init runs, because Init starts work that uses
        /// castlesTerminal, kioskConfiguration and creditHandlerService from other threads.
        /// </summary>
        public CastlesPay(iCastlesTerminal castlesTerminal, iCreditHandlerService creditHandlerService, Heartland heartland, KioskConfiguration kioskConfiguration)
        {
            this.heartland = heartland;
            this.kioskConfiguration = kioskConfiguration;
            StoredValueName = heartland.StoredValueName;

            this.creditHandlerService = creditHandlerService;
            this.castlesTerminal = castlesTerminal;
            // Set before Init so that the commands Init submits already run with this delay.
            this.castlesTerminal.setCommandDelay(200);

            Init();
        }

        /// <summary>
        /// Starts the settings read, registers the session-begin handler and starts the offline
        /// watchdog; none of these steps blocks the constructor.
        /// </summary>
        private void Init()
        {
            RunGetSettings();
            var sessionBeginComand = new SessionBeginCommand();
            sessionBeginComand.CommandComplete += SessionBeginCommand_CommandComplete;
            // The runner command is registered with a zero interval and LastRun set to now, and
            // its completions all arrive in SessionBeginCommand_CommandComplete.
            DeviceService.Helpers.RunnerCommand runnerCommand = new DeviceService.Helpers.RunnerCommand() { SerialCommand = sessionBeginComand, Interval = new TimeSpan(), LastRun = DateTime.Now };
            castlesTerminal.AddRunnerCommand("OnSessionBegin", runnerCommand);

            LastHeartbeat = DateTime.MinValue;
            // Created before the worker starts, because RunHeartbeat reads cts from its first
            // pass.
            cts = new CancellationTokenSource();

            // LongRunning because the loop never returns on its own. With a 150-second check and
            // the 300-second limit, a heartbeat received at time T marks the terminal offline at
            // the first check after T+300, which is at most T+450.
            heartbeatsWorker = Task.Factory.StartNew(() => RunHeartbeat(new TimeSpan(0, 0, 150)), cts.Token, TaskCreationOptions.LongRunning, scheduler);

        }



        /// <summary>
        /// Sends no command itself; it only compares LastHeartbeat with the clock, and any
        /// exception is logged so the loop keeps running.
        /// </summary>
        private void RunHeartbeat(TimeSpan interval)
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    // The terminal counts as offline once more than 300 seconds have passed since
                    // its last heartbeat. Init sets LastHeartbeat to MinValue, so the first pass
                    // marks the terminal offline and clears its IP address and reception until
                    // a heartbeat comes.
                    if (DateTime.Now > LastHeartbeat.AddSeconds(300))
                    {
                        castlesTerminal.Offline = true;
                        castlesTerminal.IpAddress = string.Empty;
                        castlesTerminal.CellularReception = 0;
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "An unhandled exception occurred while attempting to process Heartbeat Command");
                }
                // Waiting on the token's wait handle instead of sleeping lets cancellation wake
                // the loop at once.
                cts.Token.WaitHandle.WaitOne(interval);
            }
        }

        /// <summary>
        /// Fire-and-forget: the task is not kept, and the result arrives in
        /// GetSettingsCommand_CommandComplete, which calls this method again after a failure.
        /// </summary>
        private void RunGetSettings()
        {
            Task.Factory.StartNew(() =>
            {
                GetSettingsCommand getSettingsCommand = new GetSettingsCommand(null);
                getSettingsCommand.CommandComplete += GetSettingsCommand_CommandComplete;
                castlesTerminal.SubmitCommand(getSettingsCommand);
            });
        }

        /// <summary>
        /// Unsubscribes first so this command instance is handled only once, then compares each
        /// terminal setting with the kiosk configuration and submits a separate SetSettingsCommand
        /// only for the values that differ.
        /// </summary>
        private void GetSettingsCommand_CommandComplete(object sender, bool success)
        {
            var serialCommand = ((GetSettingsCommand)sender);
            serialCommand.CommandComplete -= GetSettingsCommand_CommandComplete;
            if (success)
            {
                logger.Info("GetSerialNumberCommand retrieved serial number: " + serialCommand.SerialNumber + " from the UPT1000 device");
                // The stored serial number is overwritten only when the terminal reports a
                // different one.
                if (castlesTerminal.SerialNumber != serialCommand.SerialNumber)
                {
                    logger.Info("Serial number updated to " + serialCommand.SerialNumber);
                    castlesTerminal.SerialNumber = serialCommand.SerialNumber;
                }

                // The boolean configuration value is sent to the terminal as 1 for enabled or 0
                // for disabled.
                if (kioskConfiguration.CreditHandlerOfflineCreditCardSales != serialCommand.OfflineCC)
                {
                    logger.Info("Offline CC updated to " + (kioskConfiguration.CreditHandlerOfflineCreditCardSales ? "Enabled" : "Disabled"));
                    castlesTerminal.SubmitCommand(new SetSettingsCommand(GctSetting.OFFLINECC, kioskConfiguration.CreditHandlerOfflineCreditCardSales ? 1 : 0));
                }

                // Values outside 0-99 are replaced by 90. For example, a configured 120 against a
                // terminal value of 90 still counts as a difference, so 90 is sent again on every
                // settings read.
                if (kioskConfiguration.LynkRetryInterval != serialCommand.RetryInterval)
                {
                    int toSet = kioskConfiguration.LynkRetryInterval;
                    if (kioskConfiguration.LynkRetryInterval > 99 || kioskConfiguration.LynkRetryInterval < 0)
                    {
                        logger.Info(string.Format("RetryInterval ({0} is not within range (0-99) setting to default 90", kioskConfiguration.LynkRetryInterval));
                        toSet = 90;
                    }
                    logger.Info(string.Format("RetryInterval updated to {0}", kioskConfiguration.LynkRetryInterval));
                    castlesTerminal.SubmitCommand(new SetSettingsCommand(GctSetting.RETRYINTERVAL, toSet));
                }

                // The allowed range is 0-9 with a fallback of 3, so a configured -1 or 12 makes
                // the terminal receive 3.
                if (kioskConfiguration.LynkMaxNumberAttempts != serialCommand.MaxRetries)
                {
                    int toSet = kioskConfiguration.LynkMaxNumberAttempts;
                    if (kioskConfiguration.LynkMaxNumberAttempts > 9 || kioskConfiguration.LynkMaxNumberAttempts < 0)
                    {
                        logger.Info(string.Format("MaxRetries ({0} is not within range (0-9) setting to default 3", kioskConfiguration.LynkMaxNumberAttempts));
                        toSet = 3;
                    }
                    logger.Info(string.Format("MaxRetries updated to {0}", kioskConfiguration.LynkMaxNumberAttempts));
                    castlesTerminal.SubmitCommand(new SetSettingsCommand(GctSetting.MAXRETRIES, toSet));
                }

                // Uses the same 0-9 range and fallback of 3 as the max-retries check above.
                if (kioskConfiguration.LynkMaxNumberPiggybackAttempts != serialCommand.PiggybackRetries)
                {
                    int toSet = kioskConfiguration.LynkMaxNumberPiggybackAttempts;
                    if (kioskConfiguration.LynkMaxNumberPiggybackAttempts > 9 || kioskConfiguration.LynkMaxNumberPiggybackAttempts < 0)
                    {
                        logger.Info(string.Format("MaxPiggybackRetries ({0} is not within range (0-9) setting to default 3", kioskConfiguration.LynkMaxNumberPiggybackAttempts));
                        toSet = 3;
                    }
                    logger.Info(string.Format("MaxPiggybackRetries updated to {0}", kioskConfiguration.LynkMaxNumberPiggybackAttempts));
                    castlesTerminal.SubmitCommand(new SetSettingsCommand(GctSetting.PIGGYBACKRETRIES, toSet));
                }
            }
            else
            {
                logger.Error("CastlesPay - GetSettingsCommand exited without success - Retrying");
                // Blocks the thread that delivered the completion for 60 seconds, then starts a
                // new read on another task; this repeats with no limit while reads keep failing.
                Task.Delay(60000).Wait();
                RunGetSettings();
            }
        }

        /// <summary>
        /// One registered command reports both swipes and heartbeats, and the two are told apart by
        /// Result; any other result is ignored without logging, and an unsuccessful completion is
        /// only logged.
        /// </summary>
        private void SessionBeginCommand_CommandComplete(object sender, bool success)
        {
            if (success)
            {
                var sbc = (SessionBeginCommand)sender;
                if (sbc.Result == GCCastlesTransactionResult.SUCCESS)
                {
                    // A non-empty stored value number marks a stored value card; otherwise the
                    // swipe is reported as a credit card with no card data.
                    if (!string.IsNullOrEmpty(sbc.StoredValueCardNumber))
                    {
                        CardSwiped?.Invoke(this, new CardData()
                        {
                            CardType = CardType.StoredValue,
                            Track2 = sbc.StoredValueCardNumber,
                            Track2Masked = sbc.StoredValueCardNumber
                        });
                        string cardNumber = sbc.StoredValueCardNumber;
                        // Shows only the last four digits: "1234567890" is logged as "******7890",
                        // and a number of four characters or fewer is logged unchanged.
                        string maskedCardNumber = cardNumber.Length > 4 ? new string('*', cardNumber.Length - 4) + cardNumber.Substring(cardNumber.Length - 4) : cardNumber;
                        logger.Info("CastlesPay - GlobalConnect Card swipe detected: " + maskedCardNumber);
                    }
                    else
                    {
                        CardSwiped?.Invoke(this, new CardData()
                        {
                            CardType = CardType.Credit,
                            Track2Masked = "Credit"
                        });
                        logger.Info("CastlesPay - Credit Card swipe detected");
                    }
                }
                
                else if (sbc.Result == GCCastlesTransactionResult.HEARTBEAT)
                {
                    // Refreshing this timestamp keeps RunHeartbeat from marking the terminal
                    // offline for the next 300 seconds.
                    LastHeartbeat = DateTime.Now;
                    logger.Info(string.Format("CastlesPay - Heartbeat Offline:{0} Pending:{1} IpAddress:{2} Reception:{3}", sbc.Offline ? "Y" : "N", sbc.PendingTransactions, sbc.IpAddress, sbc.CellularReception));
                    // Each status field is copied only when it changes, so a log line is written
                    // only on a transition.
                    if (castlesTerminal.Offline != sbc.Offline)
                    {
                        logger.Info("CastlesPay - Offline status changed to " + (sbc.Offline ? "Offline" : "Online") + " was " + (castlesTerminal.Offline ? "Offline" : "Online"));
                        castlesTerminal.Offline = sbc.Offline;
                    }
                    
                    if (castlesTerminal.IpAddress != sbc.IpAddress)
                    {
                        logger.Info("CastlesPay - IpAddress changed to " + sbc.IpAddress + " was " + castlesTerminal.IpAddress);
                        castlesTerminal.IpAddress = sbc.IpAddress;
                    }

                    if (castlesTerminal.PendingTransactions != sbc.PendingTransactions)
                    {
                        logger.Info(string.Format("CastlesPay - PendingTransactions changed to {0} was {1}", sbc.PendingTransactions, castlesTerminal.PendingTransactions));
                        // The service is told only when the count changes to a positive value:
                        // going from 0 to 2 reports 2, staying at 2 does nothing, and going from 2
                        // to 0 only stores the 0.
                        if (sbc.PendingTransactions > 0)
                        {
                            creditHandlerService.OnPendingOfflineTransactions(sbc.PendingTransactions);
                        }
                        castlesTerminal.PendingTransactions = sbc.PendingTransactions;
                    }

                    if (castlesTerminal.CellularReception != sbc.CellularReception)
                    {
                        logger.Info(string.Format("CastlesPay - CellularReception changed to {0} was {1}", sbc.CellularReception, castlesTerminal.CellularReception));
                        castlesTerminal.CellularReception = sbc.CellularReception;
                    }
                }
            }
            else
            {
                logger.Error("CastlesPay - SessionBeginCommand exited without successful card read");
            }
        }

        /// <summary>
        /// Submits a reset and returns at once; the completion handler only logs the outcome.
        /// </summary>
        public void RebootTerminal()
        {
            var resetCommand = new ResetCommand();
            resetCommand.CommandComplete += ResetCommand_CommandComplete;
            castlesTerminal.SubmitCommand(resetCommand);
        }

        private void ResetCommand_CommandComplete(object sender, bool success)
        {
            if (success)
            {
                logger.Info("CastlesPay - RebootTerminal command complete");
            }
            else
            {
                logger.Error("CastlesPay - SessionBeginCommand exited without successful card read");
            }
        }

        public void BatchTransactions(List<TransactionDto> transactions)
        {
            
        }

        /// <summary>
        /// The barcode decision is left entirely to heartland.
        /// </summary>
        public bool IsBarcodePayment(string barcode)
        {
            return this.heartland.IsBarcodePayment(barcode);
        }

        public bool HasBarcodePayment()
        {
            return true;
        }

        public void GetCardDataType(CardData cardData)
        {
        }

        /// <summary>
        /// Records a new attempt before dispatching by type. Any path that leaves the status as
        /// PROCESSING is saved as SUBMITTED after the switch.
        /// </summary>
        public void ProcessTransaction(TransactionDto transaction)
        {
            transaction.NewAttempt();

            switch (transaction.TransactionType)
            {
                case TransactionType.AUTH_PURCHASE:
                    transaction.CardSwipes.ForEach(x => GetCardDataType(x));
                    // Stored value is checked before the amount, so a stored value purchase goes
                    // to heartland whatever its total.
                    if (transaction.IsStoredValue())
                    {
                        heartland.StoredValuePurchase(transaction);
                    }
                    else if (transaction.GetGrandTotal() > 0)
                    {
                        // Every card purchase with a positive total is flagged Offline before it
                        // is sent to the terminal.
                        transaction.Offline = true;
                        Purchase(transaction);
                    }
                    else
                    {
                        // A total of zero or less never reaches the terminal, and its id is the
                        // current Unix time in whole seconds.
                        transaction.TransactionId = ((long)(DateTime.Now.ToUniversalTime() - new System.DateTime(1970, 1, 1)).TotalSeconds).ToString(); // Create an id since one doesn't exist
                        transaction.TransactionResult = "SUCCESS - Zero amount transaction " +  transaction.TransactionId;
                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                        if (transaction.ReloadAmount == 0) // set order to APPROVED unless this transaction is solely for reload purposes.
                        {
                            transaction.SaveSalesToDB();
                        }
                        transaction.SaveToDb();
                    }
                    break;
                case TransactionType.BALANCE_INQUIRY:
                    heartland.StoredValueAccountDetails(transaction);
                    break;
                case TransactionType.RELOAD:
                    Reload(transaction);
                    break;
                // Only stored value reversals are supported; any other reversal is marked FAILURE
                // and saved.
                case TransactionType.REVERSAL:
                    transaction.CardSwipes.ForEach(x => GetCardDataType(x));
                    if (transaction.IsStoredValue())
                    {
                        heartland.StoredValueReversal(transaction);
                    }
                    else
                    {
                        logger.Error("OneCard - Transaction Type: " + transaction.TransactionType.ToString() + " - is not supported for OneCard");
                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        transaction.SaveToDb();
                    }
                    break;
                case TransactionType.REDEEM_PROMO_CODE:
                    heartland.StoredValueRedeemPromoCode(transaction);
                    break;
                default:
                    logger.Error("CastlesPay - Transaction Type: " + transaction.TransactionType.ToString() + " - is unknown");
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    transaction.SaveToDb();
                    break;
            }

            // Catches handlers that leave the status at PROCESSING and stores them as SUBMITTED.
            if (transaction.Status == CreditHandlerTransactionStatus.PROCESSING)
            {
                transaction.Status = CreditHandlerTransactionStatus.SUBMITTED;
                transaction.SaveToDb();
            }
        }
        
        /// <summary>
        /// Sends the sale total to the terminal, logs the raw response bytes, and settles the
        /// transaction from the command's Result; the result text shows the grand total, not the
        /// amount that was sent.
        /// </summary>
        private void Purchase(TransactionDto transaction)
        {
            SaleTransactionCommand transactionProcessCommand = new SaleTransactionCommand(transaction.GetSaleTotal().Total);
            castlesTerminal.SubmitCommand(transactionProcessCommand);
            var response = transactionProcessCommand.GetResponse();
            logger.Info(SerialCommandRunner.PrintByteArray(response));
            // Both SUCCESS and OFFLINE count as approved and take the terminal's transaction id;
            // any other result is saved as FAILURE, with the result name in the text.
            if (new List<GCCastlesTransactionResult>() { GCCastlesTransactionResult.SUCCESS, GCCastlesTransactionResult.OFFLINE }.Contains(transactionProcessCommand.Result))
            {
                transaction.TransactionId = (transactionProcessCommand.TransactionId);
                transaction.TransactionResult = "SUCCESS " + transaction.GetGrandTotal().ToString("c") + " TxId:" + transaction.TransactionId;
                transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                if (transaction.ReloadAmount == 0) // set order to APPROVED unless this transaction is solely for reload purposes.
                {
                    transaction.SaveSalesToDB();
                }
                transaction.SaveToDb();
            }
            else
            {
                transaction.TransactionResult = "FAILURE " + transactionProcessCommand.Result.ToString() + " " + transaction.GetGrandTotal().ToString("c");
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                transaction.SaveToDb();
            }
        }

        /// <summary>
        /// Sends a sale command for an amount of 0 and does not wait for or inspect any reply.
        /// </summary>
        public void ClearCardSwipe()
        {
            SaleTransactionCommand clearCard = new SaleTransactionCommand(0);
            castlesTerminal.SubmitCommand(clearCard);
            logger.Info("ClearCardSwipe Command Issued");
        }

        /// <summary>
        /// Cash reloads go straight to heartland. A card reload first creates and submits a
        /// dependent card purchase, and is sent to heartland only once that purchase is SUCCESS, so
        /// the method can run more than once for one reload. Exceptions are logged and leave the
        /// status unchanged.
        /// </summary>
        private void Reload(TransactionDto transaction)
        {
            try 
            {
                if (transaction.ReloadAmount > 0)
                {
                    // Guarded by a null check, so later calls reuse the existing dependent
                    // purchase instead of creating another one.
                    if (transaction.ReloadTransaction == null && transaction.TransactionMethod != TransactionMethod.CASH)
                    {
                        transaction.CardSwipes.ForEach(x => GetCardDataType(x));
                        transaction.ReloadTransaction = new TransactionDto()
                        {
                            Status = CreditHandlerTransactionStatus.SUBMITTED,
                            TransactionMethod = TransactionMethod.CARD,
                            Sale = new Sale()
                            {
                                TransactionDate = DateTime.Now,
                                PaymentTypeId = PaymentType.CREDIT_CARD,
                                GrandTotal = transaction.ReloadAmount,
                                SaleItems = new List<SaleItem>()
                                {
                                    new SaleItem() { Price = transaction.ReloadAmount, Quantity = 1, ProductName = "Heartland - Stored Value Reload", ProductCode = "StoredValueReload" }
                                    }
                            },
                            TransactionType = TransactionType.AUTH_PURCHASE,
                            ReloadAmount = transaction.ReloadAmount,
                            Offline = transaction.Offline
                        };
                        // The dependent purchase is saved before its Id is copied into
                        // ReloadTransactionId.
                        transaction.ReloadTransaction.SaveToDb();
                        transaction.ReloadTransactionId = transaction.ReloadTransaction.Id;
                        // The parent takes over the dependent purchase's sale, so it carries the
                        // single reload sale item.
                        transaction.Sale = transaction.ReloadTransaction.Sale;
                        creditHandlerService.SubmitTransaction(transaction.ReloadTransaction);
                    }
                    bool process = false;
                    // Generated only once and then kept, so every call for the same reload sends
                    // the same external_reference_id.
                    if (string.IsNullOrEmpty(transaction.TransactionId2))
                    {
                        transaction.TransactionId2 = Guid.NewGuid().ToString();
                    }
                    // device_serial_number comes from the kiosk configuration Name, not from the
                    // terminal's serial number.
                    ReloadDto reloadDto = new ReloadDto()
                    {
                        card_number = transaction.GetStoredValueCardNumber(),
                        external_reference_id = transaction.TransactionId2,
                        amount = transaction.ReloadAmount,
                        device_serial_number = kioskConfiguration.Name
                    };
                    if (transaction.TransactionMethod == TransactionMethod.CASH)
                    {
                        reloadDto.load_type = "cash";
                        process = true;
                    }
                    else
                    {
                        reloadDto.load_type = "card";
                        // Three cases: a successful dependent purchase allows the send, a failed
                        // one fails the parent, and any other state leaves the parent SUBMITTED
                        // with nothing sent yet.
                        if (transaction.ReloadTransaction?.Status == CreditHandlerTransactionStatus.SUCCESS)
                        {
                            process = true;
                            logger.Info(string.Format("Heartland Reload: ID:{0} Dependent Credit Card Transaction has been approved ID:{1} Amount:{2:c}", transaction.Id, transaction.ReloadTransactionId, transaction.ReloadTransaction.ReloadAmount));
                        }
                        else if (transaction.ReloadTransaction?.Status == CreditHandlerTransactionStatus.FAILURE)
                        {
                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                            // Appended to any existing result text rather than replacing it.
                            transaction.TransactionResult += string.Format("Heartland Reload Failure: Dependent CreditSale transaction ID:({0}) failure", transaction.ReloadTransaction.Id);
                            transaction.SaveToDb();
                        }
                        else if (transaction.Status == CreditHandlerTransactionStatus.PROCESSING)
                        {
                            transaction.Status = CreditHandlerTransactionStatus.SUBMITTED;
                            transaction.SaveToDb();
                        }
                    }
                    if (process)
                    {
                        heartland.SendReload(transaction, reloadDto);
                    }
                }
                else
                {
                    // A reload amount of zero or less fails at once, without creating a dependent
                    // purchase.
                    logger.Error("StoredValueLoad Error - No Reload Amount specified");
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    transaction.SaveToDb();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "StoredValueLoad Error - An unhandled exception has occurred while trying to reload a stored value card");
            }
        }

        /// <summary>
        /// These capability queries return fixed values: promo codes and account management report
        /// true, while fingerprint, offline credit card, NFC and device-driven report false,
        /// whatever the kiosk configuration says.
        /// </summary>
        public bool HasPromotionCodes()
        {
            return true;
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

        public bool HasAccountManagement()
        {
            return true;
        }
    }
}
