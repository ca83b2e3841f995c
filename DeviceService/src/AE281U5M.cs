/*
 * Drives an MPOST Acceptor bill validator on a serial port. The constructor picks the port and
 * attaches the status handlers. Start opens the port and subscribes to stacked-bill events. Once
 * the acceptor is connected, EnableAcceptance turns on bill intake and sends the denomination
 * mask. Each stacked bill raises BillInserted with its document type and whole-number value. Jams,
 * cheats and cash box attach or removal go out as DeviceAlert, and the other acceptor events are
 * only logged. Open and close failures are logged rather than thrown, so callers learn of them
 * only through Status.
 */
using Kiosk.Configuration;
using MPOST;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DeviceService.Devices
{
    public class AE281U5M : DeviceAbstract, iBillValidator
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private const string deviceName = "Mei AE2812U5M Bill Validator";

        CancellationTokenSource cts = new CancellationTokenSource();
        private MPOST.Acceptor validator;

        /// <summary>
        /// The COM port name passed to Acceptor.Open. The constructor fills it from configuration
        /// or from USB detection, and it is never empty once the constructor returns.
        /// </summary>
        private string serialPort;

        public event EventHandler<BillValidatorEventArgs> BillInserted;
        public override event EventHandler<DeviceAlertArgs> DeviceAlert;
        /// <summary>
        /// A configured BillValidatorPort wins over detection. Detection asks
        /// DeviceService.FindPnPDevice for USB devices with this hardware ID. If nothing matches,
        /// or no match reports a port, the constructor throws. BillValidator.Factory catches that
        /// and uses a MockBillValidator instead.
        /// </summary>
        public AE281U5M(KioskConfiguration kioskConfiguration)
        {
            if (!string.IsNullOrEmpty(kioskConfiguration.BillValidatorPort))
            {
                serialPort = kioskConfiguration.BillValidatorPort;
                logger.Info($"{deviceName} configured to use port: {serialPort}, awaiting Start");
            }
            else
            {
                //auto detect serial port
                var devices = DeviceService.FindPnPDevice("DeviceID", "USB\\VID_0BED&PID_1101");
                if (devices.Any())
                {
                    if (devices.Count > 1)
                    {
                        logger.Warn($"Multiple {deviceName}s detected, Selecting the first available device from the list");
                    }
                    // Several matches only produce a warning. Entries without a non-empty Port are
                    // skipped, so the device chosen may not be the first one in the list.
                    var device = devices.Where(x => x.ContainsKey("Port") && !string.IsNullOrEmpty(x["Port"].ToString())).FirstOrDefault();

                    if (device != null && device.TryGetValue("Port", out object port))
                    {
                        serialPort = port.ToString();
                        logger.Info($"{deviceName} detected on port: {serialPort}, awaiting Start");
                    }
                    else
                    {
                        throw new Exception($"{deviceName} detected, unable to determine COM port, please reconnect the device");
                    }
                }
                else
                {
                    throw new Exception($"No available {deviceName} detected, please connect scanner");
                }
            }


            // These handlers are attached once, before any Open, so events from the first
            // connection are caught. The stacked-bill handler is attached by Start instead.
            if (!string.IsNullOrEmpty(serialPort))
            {
                validator = new MPOST.Acceptor();

                validator.OnConnected += Validator_OnConnected;
                validator.OnDisconnected += Validator_OnDisconnected;
                validator.OnCashBoxRemoved += Validator_OnCashBoxRemoved;
                validator.OnCashBoxAttached += Validator_OnCashBoxAttached;
                validator.OnCashBoxCleanlinessDetected += Validator_OnCashBoxCleanlinessDetected; ;
                validator.OnFailureDetected += Validator_OnFailureDetected;
                validator.OnFailureCleared += Validator_OnFailureCleared;
                validator.OnCheated += Validator_OnCheated;
                validator.OnJamDetected += Validator_OnJamDetected;
                validator.OnJamCleared += Validator_OnJamCleared;
                validator.OnStackerFull += Validator_OnStackerFull;
                validator.OnStackerFullCleared += Validator_OnStackerFullCleared;
                validator.OnRejected += Validator_OnRejected;
                validator.OnReturned += Validator_OnReturned;
            }
        }

        private void Validator_OnStackerFullCleared(object sender, EventArgs e)
        {
            logger.Error($"{deviceName} has cleared the Bill Stacker full event");
        }

        private void Validator_OnStackerFull(object sender, EventArgs e)
        {
            logger.Error($"{deviceName} has detected the Bill Stacker is full");
        }

        private void Validator_OnJamCleared(object sender, EventArgs e)
        {
            logger.Error($"{deviceName} has detected a Jammed Bill Cleared");
        }

        /// <summary>
        /// Of all the acceptor events, only jam, cheat and cash box attach or removal are passed to
        /// listeners as DeviceAlert. Every other event is only logged.
        /// </summary>
        private void Validator_OnJamDetected(object sender, EventArgs e)
        {
            DeviceAlert?.Invoke(this, new DeviceAlertArgs("JammedBillDetected", ""));
            logger.Error($"{deviceName} has detected a Jammed Bill");
        }

        private void Validator_OnFailureCleared(object sender, EventArgs e)
        {
            logger.Error($"{deviceName} has cleared a detected failure");
        }

        private void Validator_OnFailureDetected(object sender, EventArgs e)
        {
            logger.Error($"{deviceName} has detected a failure");
        }

        private void Validator_OnCheated(object sender, EventArgs e)
        {
            DeviceAlert?.Invoke(this, new DeviceAlertArgs("Cheated", ""));
            logger.Error($"{deviceName} has detected a Cheated event");
        }

        private void Validator_OnCashBoxCleanlinessDetected(object sender, CashBoxCleanlinessEventArgs e)
        {
            logger.Info($"{deviceName} has detected a Cash Box Cleanliness issue");
        }

        private void Validator_OnCashBoxAttached(object sender, EventArgs e)
        {
            DeviceAlert?.Invoke(this, new DeviceAlertArgs("CashBoxAttached", ""));
            logger.Info($"{deviceName} has had its Cash Box Attached");
        }

        private void Validator_OnCashBoxRemoved(object sender, EventArgs e)
        {
            DeviceAlert?.Invoke(this, new DeviceAlertArgs("CashBoxRemoved", ""));
            logger.Info($"{deviceName} has had its Cash Box Removed");
        }

        private void Validator_OnDisconnected(object sender, EventArgs e)
        {
            logger.Warn($"{deviceName} has been disconnected");
        }

        /// <summary>
        /// AutoStack is set again on each connect, including reconnects, so the acceptor stacks
        /// bills by itself. The sender is the Acceptor that raised the event.
        /// </summary>
        private void Validator_OnConnected(object sender, EventArgs e)
        {
            ((MPOST.Acceptor)sender).AutoStack = true;
            logger.Info($"{deviceName} (SN#: {((MPOST.Acceptor)sender).DeviceSerialNumber}) connected, enabling AutoStack");
        }

        private void Validator_OnRejected(object sender, EventArgs e)
        {
            logger.Warn($"{deviceName} rejected a bill");
        }

        private void Validator_OnReturned(object sender, EventArgs e)
        {
            logger.Warn($"{deviceName} returned a bill");
        }

        /// <summary>
        /// Removing the handler before adding it leaves exactly one subscription, however many
        /// times Start runs, so each stacked bill raises BillInserted once. Open failures are
        /// logged and not rethrown.
        /// </summary>
        public override void Start()
        {
            validator.OnStackedWithDocInfo -= Validator_OnStackedWithDocInfo;
            validator.OnStackedWithDocInfo += Validator_OnStackedWithDocInfo;

            if (!validator.Connected)
            {
                try
                {
                    validator.Open(serialPort);
                    logger.Info($"{deviceName} Started Successfully on port: {serialPort}");
                }
                catch (UnauthorizedAccessException ex)
                {
                    logger.Error(ex, $"An error has occurred attempting to open the " +
                        $"{deviceName} on port: {serialPort}");
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while attempting to start {deviceName}");
                }
            }
        }

        /// <summary>
        /// Reads the stacked bill's type and value from the acceptor's DocType and Bill properties,
        /// not from e. The double value is cast to int, so 20.0 gives 20 and any fraction is
        /// dropped.
        /// </summary>
        public void Validator_OnStackedWithDocInfo(object sender, EventArgs e)
        {
            BillInserted?.Invoke(this,
                new BillValidatorEventArgs() { DocumentType = validator.DocType.ToString(), Denomination = (int)validator.Bill.Value });
            logger.Info($"{deviceName} {validator.DocType.ToString()} Inserted, Denomination: {(int)validator.Bill.Value}");
        }

        /// <summary>
        /// The handler is removed before closing, so no BillInserted fires while the port shuts. A
        /// failed Close is logged, and the acceptor may still report Connected afterwards.
        /// </summary>
        public override void Stop()
        {
            validator.OnStackedWithDocInfo -= Validator_OnStackedWithDocInfo;
            if (validator.Connected)
            {
                try
                {
                    validator.Close();
                    logger.Info($"{deviceName} was successfully stopped");
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while attempting to stop the {deviceName}");
                }
            }
        }

        /// <summary>
        /// Returns false until the acceptor exists and reports Connected. The nullable only ever
        /// holds true or false.
        /// </summary>
        public override bool Status()
        {
            bool? status = false;

            if (validator != null)
            {
                status = validator.Connected;
            }

            return (bool)status;
        }

        /// <summary>
        /// Unless the acceptor is connected, this only logs an error, so it must follow a
        /// successful Start. Acceptance is switched on before the denomination mask is sent.
        /// </summary>
        public void EnableAcceptance()
        {
            if (validator != null && validator.Connected)
            {
                validator.EnableAcceptance = true;
                SetBillValueEnables();

                logger.Info($"Enabled Bill Acceptance on {deviceName}");
            }
            else
            {
                logger.Error($"No instance of {deviceName} has been initialized");
            }
        }

        /// <summary>
        /// Uses the same connection check as EnableAcceptance. The denomination mask set earlier is
        /// not touched.
        /// </summary>
        public void DisableAcceptance()
        {
            if (validator != null && validator.Connected)
            {
                validator.EnableAcceptance = false;

                logger.Info($"Disabled Bill Acceptance on {deviceName}");
            }
            else
            {
                logger.Error($"No instance of {deviceName} has been initialized");
            }
        }

        /// <summary>
        /// Builds one flag for each entry of the acceptor's BillValues table, true where that
        /// entry's value is in the whitelist. For example, a table of 1, 2, 5 and 20 gives true,
        /// false, true, true. Each value is logged with its flag, then the array is sent to the
        /// acceptor. Any exception is logged and not rethrown.
        /// </summary>
        public void SetBillValueEnables()
        {
            try
            {
                // These are the denominations the acceptor may take. Matching uses exact double
                // equality, so 2.0 or 0.5 stays disabled.
                List<double> allowedValues = new List<double> { 1, 5, 10, 20, 50, 100 };

                string allowedResult = $"Bill Values: ";
                Bill[] billValues = validator.BillValues;
                var allowed = new bool[validator.BillValues.Length];
                for (int i = 0; i < billValues.Length; i++)
                {
                    allowed[i] = allowedValues.Contains(billValues[i].Value);
                }

                for (int i = 0; i < allowed.Count(); i++)
                {
                    allowedResult += $"${billValues[i]?.Value}:{allowed[i].ToString()} ";
                }

                logger.Info($"{deviceName} Setting allowed bill values to: {allowedResult}");

                validator.SetBillValueEnables(ref allowed);
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"An unhandled exception has occurred");
            }
        }
    }
}
