/*
 * Monitors a device fetched from the device service as iUCB and passes commands to it. Start
 * fetches the device. For a VEUCB, it launches a long-running task that reads the revision once
 * and then polls status and display, raising events when values change. For a MockUCB, it only
 * sets placeholder state, and the credit methods then keep Credit locally. Stop cancels the poll
 * task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using DeviceService;
using DeviceService.Devices;

namespace UCBMonitorService
{
    public class UCBMonitorService : iUCBMonitorService
    {
        public event EventHandler DoorClosed;
        public event EventHandler DoorOpened;
        public event EventHandler<decimal> CreditChanged;
        public event EventHandler<string> DisplayChanged;

        public bool DoorOpen { get; set; }
        public decimal Credit { get; set; }
        public string Revision { get; set; }
        public string Display { get; set; }
        public int CurrentSell { get; set; }
        public bool CashMode { get; set; }

        private const string SERVICE_NAME = "UCB Monitoring Service";
        private iUCB ucb;
        private CancellationTokenSource cts;
        private Task statusMonitor;
        /// <summary>
        /// Milliseconds between poll rounds. It is read on every wait, so SetPollingInterval takes
        /// effect from the next round.
        /// </summary>
        private int pollingInterval;
        private iDeviceService deviceService;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// No device is fetched here; ucb stays null until Start or a command method calls GetUCB.
        /// </summary>
        public UCBMonitorService(iDeviceService deviceService, bool cashMode)
        {
            this.deviceService = deviceService;
            CashMode = cashMode;
            pollingInterval = 1000;
            Revision = "NOT CONNECTED";
        }

        public void SetPollingInterval(int pollingInterval)
        {
            this.pollingInterval = pollingInterval;
        }

        public void RunMonitor()
        {
            // Runs once per poll task before the loop starts; a null reply leaves Revision at its
            // earlier text.
            var response = (RevisionResult)ucb.SubmitCommand(new Revision());
            if (response != null)
            {
                Revision = $"{response?.FirmwareRelease} ({response?.MachineId})";
            }
            logger.Info($"UCB Connected {Revision} - Starting Poll status");
            StatusResult status = null;
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    status  = (StatusResult)ucb.SubmitCommand(new Status());

                    if (status != null)
                    {
                        // The event is chosen from the old DoorOpen value: if it was open and now
                        // differs, the door closed. Handlers run before DoorOpen is updated, so
                        // they still see the old state.
                        if (DoorOpen != status.DoorOpen)
                        {
                            if (DoorOpen) DoorClosed?.Invoke(this, EventArgs.Empty);
                            else DoorOpened?.Invoke(this, EventArgs.Empty);
                            DoorOpen = status.DoorOpen;
                        }
                        if (Credit != status.Credit)
                        {
                            // Credit is stored before the event, so handlers reading the property
                            // see the new amount.
                            Credit = status.Credit;
                            CreditChanged?.Invoke(this, Credit);
                        }
                    }
                    // An empty key is submitted every round to read the current display text; only
                    // a changed text raises DisplayChanged.
                    var resp = (UCBResponse)ucb.SubmitCommand(new Key(String.Empty));
                    if (resp != null && Display != resp.Response)
                    {
                        Display = resp.Response;
                        DisplayChanged?.Invoke(this, Display);
                    }
                    // Waits the interval but wakes at once when Stop cancels the token, so
                    // shutdown does not wait out a full round.
                    cts.Token.WaitHandle.WaitOne(pollingInterval);
                }
                catch (Exception ex)
                {
                    // Any failure ends the loop and the task; polling does not resume unless Start
                    // is called again.
                    logger.Error(ex, "UCB Monitoring Service - Error when attempting to poll UCB - exiting poller");
                    break;
                }
            }
        }

        public void Start()
        {
            GetUCB();
            // A MockUCB gets no poll task, so cts stays null, which is why Stop uses a null check.
            if (ucb is MockUCB)
            {
                Revision = CashMode ? "Cash Mode" : "Not Connected";
                Credit = 0.00M;
            }

            else if (ucb is VEUCB)
            {
                // A new source is created for each start, since a cancelled source cannot be
                // reset.
                cts = new CancellationTokenSource();
                statusMonitor = new Task(RunMonitor, cts.Token, TaskCreationOptions.LongRunning);
                statusMonitor.Start();
            }
            logger.Info("Starting UCB Service");
        }

        public void Stop()
        {
            cts?.Cancel();
        }

        private void GetUCB()
        {
            // Re-read from the device service on every call, so each command uses whatever device
            // it currently returns.
            ucb = deviceService.GetDevice<iUCB>();
        }

        public SellResult Sell(int slotNum, decimal price)
        {
            GetUCB();
            // The price is sent as hundredths in text: 1.50 times 100 is the decimal 150.00, sent
            // as "150.00", and slot 3 is sent as "3".
            var cmd = new Sell(slotNum.ToString(), (price * 100).ToString());
            var resp = (SellResult)ucb.SubmitCommand(cmd);
            // Credit is updated only from a non-null reply whose credit differs.
            if (resp != null && Credit != resp.Credit)
            {
                Credit = resp.Credit;
                CreditChanged?.Invoke(this, Credit);
            }
            return resp;
        }

        /// <summary>
        /// Only a MockUCB with enough credit is charged; for example, credit 5 and price 2 leaves
        /// 3. Otherwise it returns false and nothing changes. No CreditChanged is raised here.
        /// </summary>
        public bool Sell(decimal price)
        {
            GetUCB();
            if (ucb is MockUCB && Credit >= price)
            {
                Credit-=price;
                return true;
            }
            return false;
        }

        public bool AddCredit(int value)
        {
            GetUCB();
            // Adds a whole amount to the local credit, only for a MockUCB.
            if (ucb is MockUCB)
            {
                Credit += value;
                return true;
            }
            return false;
        }

        public bool AdjustCredit(decimal value)
        {
            GetUCB();
            // Replaces the local credit outright rather than adding, only for a MockUCB.
            if (ucb is MockUCB)
            {
                Credit = value;
                return true;
            }
            return false;
        }

        public void Key(string key)
        {
            GetUCB();
            // Forwards the key unchanged and discards any reply here.
            ucb.SubmitCommand(new Key(key));
        }

        public void Escrow()
        {
            GetUCB();
            var resp = (UCBResponse)ucb.SubmitCommand(new Escrow());
        }
    }
}
