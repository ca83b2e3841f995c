/*
 * Drives a card-reading pinpad over a serial link through the RBA SDK. The constructor finds the
 * device by USB identifiers, records its COM port and configures the SDK, but leaves connecting to
 * Start. Start connects, resets the terminal, reads serial numbers, arms a card read and launches
 * a task that checks status every five minutes. Read results come back through the SDK's pinpad
 * handler, which builds CardData, raises MagstripeScanned and re-arms the read. The status task
 * can stop and restart the device itself, sharing the token source with Start and Stop.
 */
using NLog;
using RBA_SDK;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceService.Devices
{
    public class IngenicoUC285 : DeviceAbstract, iCardReader, iNfcReader
    {
        public event EventHandler<CardData> MagstripeScanned;
        /// <summary>
        /// CardRead is an alias: adding or removing a handler changes MagstripeScanned, so both
        /// names reach the same subscribers.
        /// </summary>
        public event EventHandler<CardData> CardRead { add { MagstripeScanned += value; } remove { MagstripeScanned -= value; } }
        public event EventHandler<CardReadErrorTypes> CardReadError;

        private string serialPort;
        private const string deviceName = "Ingenico iUC285";
        private const int DefaultBaudRate = 115200;
        private const System.IO.Ports.Parity DefaultParity = System.IO.Ports.Parity.None;
        private const int DefaultDataBits = 8;
        private const System.IO.Ports.StopBits DefaultStopBits = System.IO.Ports.StopBits.One;
        private CancellationTokenSource cts;
        private Task StatusMonitor;

        private string manufacturer = "Ingenico";
        /// <summary>
        /// These placeholders are what the getters return until GetSerial, run by Start, replaces
        /// them.
        /// </summary>
        private string serialNumber = "0000000UN000000"; //this value if antiquated
        private string mfgSerialNumber = "00000000";

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Connection settings built once by the constructor and reused by every Start, including
        /// restarts from the status monitor.
        /// </summary>
        SETTINGS_COMMUNICATION CommSet;

        /// <summary>
        /// Set by the device tests screen. This driver always reads the magstripe, so it changes
        /// nothing here.
        /// </summary>
        public bool MsrFallbackEnabled { get; set; }

        public IngenicoUC285()
        {
            try
            {
                var devices = DeviceService.FindPnPDevice("DeviceID", "USBVCOM\\VID_0B00&PID_0057"); //Find Ingenico iUC285 via VID/PID

                if (devices.Any()) // Check to see if any Ingenico iUC285 devices were detected on the system
                {
                    if (devices.Count > 1)
                    {
                        logger.Warn("Multiple Ingenico iUC285s detected, Selecting the first available device from the list");
                    }

                    // Only matches with a non-empty Port value can be used; if several qualify,
                    // the first one is taken.
                    var ingenicoUC285 = devices.Where(x => x.ContainsKey("Port") && !string.IsNullOrEmpty(x["Port"].ToString())).FirstOrDefault();

                    if (ingenicoUC285 != null && ingenicoUC285.TryGetValue("Port", out object port)) // Set the port based on valid IngenicoUC285
                    {
                        serialPort = port.ToString();

                        logger.Info($"Ingenico iUC285 detected on port: {serialPort}, awaiting Start");


                        // Initialize
                        RBA_API.Initialize();
                        // From here on, every SDK message result is delivered to dataHandler,
                        // including card reads armed later.
                        RBA_API.pinpadHandler = dataHandler;

                        // Assemble settings structure
                        CommSet = new SETTINGS_COMMUNICATION();

                        // Must adjust the timeouts for all operations
                        // to allow time for user input on the pinpad when
                        // reading signature data, encrypting data, etc.
                        SETTINGS_COMM_TIMEOUTS timeouts;
                        // Every SDK operation gets a five-second limit for connecting, sending and
                        // receiving.
                        timeouts.ConnectTimeout = 5000;
                        timeouts.ReceiveTimeout = 5000;
                        timeouts.SendTimeout = 5000;

                        RBA_API.SetCommTimeouts(timeouts);

                        CommSet.interface_id = 1; //RS232
                        CommSet.rs232_config.ComPort = serialPort;
                        CommSet.rs232_config.BaudRate = DefaultBaudRate;
                        CommSet.rs232_config.DataBits = DefaultDataBits;
                        CommSet.rs232_config.Parity = 0;
                        CommSet.rs232_config.StopBits = 1;
                        CommSet.rs232_config.FlowControl = 0;


                    }
                    else
                    {
                        throw new Exception("Ingenico iUC285 detected, unable to determine COM port, please reconnect the device");
                    }
                }
                else
                {
                    throw new Exception("No available Ingenico iUC285 detected, please connect scanner");
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "An unhandled exception has occurred while attempting to setup Ingenico iUC285");
                // Rethrowing means no instance exists when the device is absent or its port is
                // unknown.
                throw;
            }
        }

        public string GetManufacturer()
        {
            return manufacturer;
        }

        public string GetSerialNumber()
        {
            return serialNumber;
        }

        public string GetMfgSerialNumber()
        {
            return mfgSerialNumber;
        }

        /// <summary>
        /// Arms one card read with its prompt. The pinpad answers later through dataHandler, which
        /// calls this again, so reads follow one after another.
        /// </summary>
        void EnableCardSwipes()
        {
            // Prompt to display when awaiting card swipe.
            RBA_API.SetParam(PARAMETER_ID.PODI_RETURNED_DATA, "Please Swipe Card");

            // Select whether to read track 1, 2, none, or both
            RBA_API.SetParam(PARAMETER_ID.PDI_TRACK_NUMBER_ZERO_IS_BOTH, "M");

            // Initiate track read operation
            RBA_API.ProcessMessage(MESSAGE_ID.PDI_CARD_READ);
        }

        /// <summary>
        /// Sends a status request and returns the status parameter; the monitor takes an empty
        /// string as a lost connection.
        /// </summary>
        private string GetStatus()
        {
            // Initiate status operation
            RBA_API.ProcessMessage(MESSAGE_ID.PDI_GET_STATUS);
            return RBA_API.GetParam(PARAMETER_ID.PODI_STATUS);
        }

        private void RunStatusMonitor()
        {
            // Checking the status of this device in a while loop
            while (!cts.IsCancellationRequested)
            {
                string status = GetStatus();
                if (string.IsNullOrEmpty(status))
                {
                    logger.Info($"Ingenico iUC285 - Connnection went away, restarting");
                    // Stop cancels the shared token source. A successful Start makes a new source
                    // and a new monitor task, so this loop returns and leaves monitoring to that
                    // task.
                    this.Stop();
                    try
                    {
                        this.Start();
                        return;
                    }
                    catch (Exception)
                    {
                        // Start has logged the failure; keep checking so the restart is tried again.
                        cts = new CancellationTokenSource();
                    }
                }
                else if (status == "00") //  PAD is offline - Wait for Connection Establishment command
                {
                    logger.Info($"Ingenico iUC285 - Status is Offline, re-enable card swipes");
                    // An offline pad is re-armed for swipes without reconnecting.
                    this.EnableCardSwipes();
                }

                // The wait ends early when the token is cancelled, so Stop ends the loop without
                // waiting out the full five minutes.
                cts.Token.WaitHandle.WaitOne(new TimeSpan(0, 5, 0)); //check every 5 minutes
            }
        }

        public override void Start()
        {
            try
            {
                // Every following call sends a message over this connection, so Connect comes
                // first.
                RBA_API.Connect(CommSet);
                this.ResetTermial();
                this.GetSerial();
                // Its result is not used here.
                this.IsNFCEnabled();
                this.EnableCardSwipes();


                //Start the cancellable task that checks the status of the device every 5 minutes.
                cts = new CancellationTokenSource();
                // The task is created with the new token, so a cancel that comes before it runs
                // keeps it from starting.
                this.StatusMonitor = new Task(() => { RunStatusMonitor(); }, cts.Token);
                this.StatusMonitor.Start();
            }
            catch (Exception e)
            {
                logger.Error(e, "An unhandled exception has occurred while attempting to Start Ingenico iUC285");
                // Rethrown after logging so the caller knows the device did not start.
                throw;
            }
        }

        public override void Stop()
        {
            try
            {
                // Cancelling first ends the status loop, and the pending read is cancelled before
                // disconnecting. Exceptions are logged rather than thrown, so callers such as the
                // status monitor carry on.
                cts.Cancel();
                RBA_API.ProcessMessage(MESSAGE_ID.PDI_CANCEL);
                RBA_API.Disconnect();

                logger.Info("The Ingenico iUC285 was successfully stopped");
            }
            catch (Exception e)
            {
                logger.Error(e, "An unhandled exception has occurred while attempting to Stop the Ingenico iUC285");
            }
        }

        private void GetSerial()
        {
            RBA_API.ProcessMessage(MESSAGE_ID.PDI_GET_STATUS_VERBOSE);

            mfgSerialNumber = RBA_API.GetParam(PARAMETER_ID.PODI_UNARY_SERIAL_NUMBER);
            serialNumber = RBA_API.GetParam(PARAMETER_ID.PODI_KERNEL_RETURN_CODE);

            logger.Info($"GetSerial - Serial Number:" + serialNumber + " Mfg Serial Number:" + mfgSerialNumber);
        }

        private void ResetTermial()
        {
            RBA_API.ProcessMessage(MESSAGE_ID.PDI_RESET);
        }

        public void RebootTerminal()
        {
            RBA_API.ProcessMessage(MESSAGE_ID.PDI_REBOOT);
            logger.Info("RebootTerminal (M97_REBOOT) called");
        }

        /// <summary>
        /// Returns true once the constructor found a port. It does not query the pinpad, so it
        /// stays true after the connection drops.
        /// </summary>
        public override bool Status()
        {
            if (string.IsNullOrEmpty(serialPort))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Handles only card-read results; other message IDs are ignored. Successful and failed
        /// reads alike end by re-arming the next read.
        /// </summary>
        private void dataHandler(MESSAGE_ID msgID)
        {
            if (msgID == MESSAGE_ID.PDI_CARD_READ)
            {
                if (RBA_API.GetParam(PARAMETER_ID.PODI_RESULT) == "0")
                {
                    var cardData = new CardData();

                    cardData.Track1Masked = RBA_API.GetParam(PARAMETER_ID.PODI_MASKED_TRACK_1_DATA);
                    cardData.Track2Masked = RBA_API.GetParam(PARAMETER_ID.PODI_MASKED_TRACK_2_DATA);
                    // Encrypted track data arrives as one colon-separated string; when it is
                    // empty, the sensitive-data path below is used instead.
                    var encryptedTracksCSV = RBA_API.GetParam(PARAMETER_ID.PODI_PAN_ENCRYPTED_DATA1);
                    if (RBA_API.GetParam(PARAMETER_ID.PODI_CARD_INTERFACE_TYPE) == "C")
                    {
                        cardData.Contactless = true;
                    }

                    // Now try and get some encrypted data
                    if (!string.IsNullOrEmpty(encryptedTracksCSV))
                    {
                        // Field 0 is the key serial number, field 1 selects the tracks and field 3
                        // holds the data, so at least four fields are expected. Example: with
                        // field 1 equal to 4 and a 48-character field 3, Track1 takes the first 16
                        // characters and Track2 the remaining 32. Any other field-1 value leaves
                        // both tracks empty, but the event is still raised.
                        string[] encryptedTracks = encryptedTracksCSV.Split(':');
                        cardData.KeySerialNumber = encryptedTracks[0];
                        if (encryptedTracks[1] == "1") cardData.Track1 = encryptedTracks[3];
                        else if (encryptedTracks[1] == "2") cardData.Track2 = encryptedTracks[3];
                        else if (encryptedTracks[1] == "4")
                        {
                            cardData.Track1 = encryptedTracks[3].Substring(0, 16);
                            cardData.Track2 = encryptedTracks[3].Substring(16);
                        }

                        MagstripeScanned?.Invoke(this, cardData);
                    }
                    else
                    {
                        // just get the track1 and track2 tags manually

                        // Set the value
                        RBA_API.SetParam(PARAMETER_ID.GPP_SENSITIVE_INDEX, "91");
                        RBA_API.SetParam(PARAMETER_ID.GPP_SENSITIVE_LOCATION, "1");
                        RBA_API.ProcessMessage(MESSAGE_ID.GPP_RETRIEVE_SENSITIVE);

                        // The key type read back decides whether encryption is attempted; any type
                        // other than 4, 5 or 6 skips it and leaves Track2 and the key block empty.
                        string kek = RBA_API.GetParam(PARAMETER_ID.GPP_SENSITIVE_TYPE);

                        // Both 4 (DES) and 5  and 6(AES) are valid
                        if (kek == "4" || kek == "5" || kek == "6")  // DES (tripledes)
                        {
                            RBA_API.SetParam(PARAMETER_ID.DS2_ENCRYPT_DATA_ID, "1");
                            RBA_API.ProcessMessage(MESSAGE_ID.DS2_ENCRYPT);

                            string returnVal = RBA_API.GetParam(PARAMETER_ID.DS2_RESULT);

                            if (returnVal == "0")
                            {
                                // Track2 is copied from the masked value before that value is
                                // wrapped below, so Track2 keeps it without the added characters.
                                cardData.Track2 = cardData.Track2Masked;
                                cardData.KeyTransmissionBlock = RBA_API.GetParam(PARAMETER_ID.DS2_ENCRYPTED_DATA);
                            }
                        }

                        // On this path the event is raised only when a masked track 2 exists; a
                        // masked value "ABC" is passed on as ";ABC?".
                        if (string.IsNullOrEmpty(cardData.Track2Masked) == false) // Some new fields on the GMD
                        {
                            cardData.Track2Masked = ";" + cardData.Track2Masked + "?";
                            MagstripeScanned?.Invoke(this, cardData);
                        }
                    }

                    // Restart monitoring
                    this.EnableCardSwipes();
                }
                else
                {
                    // No data was retrieved or was not a valid card swipe. Restart read loop
                    this.EnableCardSwipes();
                }
            }
        }

        /// <summary>
        /// Reads a sensitive-data entry and reports NFC only when its type is "9". Start calls this
        /// but discards the answer.
        /// </summary>
        public bool IsNFCEnabled()
        {
            RBA_API.SetParam(PARAMETER_ID.GPP_SENSITIVE_INDEX, "8");
            RBA_API.SetParam(PARAMETER_ID.GPP_SENSITIVE_LOCATION, "1");
            RBA_API.ProcessMessage(MESSAGE_ID.GPP_RETRIEVE_SENSITIVE);

            string ret = RBA_API.GetParam(PARAMETER_ID.GPP_SENSITIVE_TYPE);

            // 9 indicates support for both 14443a and b.
            return (ret == "9");
        }

        /// <summary>
        /// The same read as EnableCardSwipes, with a different prompt and "C" added to the track
        /// selection. When a read completes, dataHandler re-arms with EnableCardSwipes, so this
        /// setting covers one read only.
        /// </summary>
        public void StartNFC()
        {
            // Prompt to display when awaiting card swipe.
            RBA_API.SetParam(PARAMETER_ID.PODI_RETURNED_DATA, "Please Swipe Card/Tap Phone");

            // Select whether to read track 1, 2, none, or both
            RBA_API.SetParam(PARAMETER_ID.PDI_TRACK_NUMBER_ZERO_IS_BOTH, "MC");

            // Initiate track read operation
            RBA_API.ProcessMessage(MESSAGE_ID.PDI_CARD_READ);
        }

        public void StopNFC()
        {
            // Returns to the swipe-only read by re-arming with the plain settings.
            EnableCardSwipes();
        }
    }
}
