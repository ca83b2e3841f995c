/*
 * Wraps a payment terminal reached through the com.bitmick.marshall framework over a serial port.
 * The constructor configures the instance returned by vmc_framework.getInstance and registers VPOS
 * for vend callbacks. It also registers vmc_link_callback, socket_callbacks_t and
 * time_update_callback for link, socket and general events. A sale runs in three steps:
 * SaleSession stores the amount and starts a session, onSessionBegin sends a vend request in
 * cents, and onVendApproved or onVendDenied raises SaleTransactionCompleted with true or false.
 * Start runs the framework on a background task and shuts the application down if onReady does not
 * arrive within one minute.
 */
using com.bitmick.marshall.models;
using com.bitmick.marshall.protocol;
using NLog;
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace DeviceService.Devices
{
    public class VPOS : vmc_vend_t.vend_callbacks_t, iNayaxTerminal
    {
        public event EventHandler<bool> SaleTransactionCompleted;
        public event EventHandler<DeviceAlertArgs> DeviceAlert;
        public event EventHandler<string> CardRead;
        public event EventHandler SessionBegin;
        public string SerialNumber { get; set; }

        private readonly Logger logger = LogManager.GetCurrentClassLogger();
        private string serialPort;
        private vmc_framework vmc_instance;
        private vmc_vend_t.vend_session_t session;
        private socket_callbacks_t socket;
        /// <summary>
        /// onReady signals this to release the wait in Start's background task.
        /// </summary>
        private AutoResetEvent nayaxOnReady;
        /// <summary>
        /// Start sets this and onReady clears it; Status returns its negation, so Status reads true
        /// before Start has ever run.
        /// </summary>
        private bool timedOut;
        /// <summary>
        /// SaleSession writes this and onSessionBegin reads it later, so the vend request uses the
        /// most recent amount passed in.
        /// </summary>
        private decimal amount;
        public VPOS(string serialPort, string machineName)
        {
            this.serialPort = serialPort;
            nayaxOnReady = new AutoResetEvent(false);

            vmc_instance = vmc_framework.getInstance();
            vmc_configuration config = new vmc_configuration();
            config.port_vpos = serialPort;
            config.port_vpos_baud = 115200;
            config.model = "VE Kiosk";
            config.serial = machineName;
            config.sw_ver = "2.0";
            config.multi_session_support = false;
            config.price_not_final_support = false;
            config.reader_always_on = false;
            config.always_idle = false;
            config.vend_denied_policy = 0;
            config.mag_card_approved_by_vmc_support = false;
            config.mifare_approved_by_vmc_support = false;
            config.debug = true;
            config.dump_packets_level = 2;
            vmc_instance.link.set_lowlevel(new lowlevel_serial());
            vmc_instance.configure(config);
            vmc_instance.link.events = new vmc_link_callback(this);
            vmc_instance.vend.register_callbacks(this);

            vmc_instance.socket.register_callbacks(new socket_callbacks_t(this));

            vmc_instance.general.register_callbacks(new time_update_callback());
        }
        public void CreateDeviceAlert(string subject, string body)
        {
            DeviceAlert?.Invoke(this, new DeviceAlertArgs(subject, body));
        }

        public string GetSerialNumber()
        {
            return SerialNumber;
        }

        public override void onReady(vmc_vend_t.vend_session_t session)
        {
            logger.Info($"Nayax VPOS onReady");

            // Acts only while Start is waiting. timedOut is cleared before Set so that the woken
            // task sees false and does not shut down; onReady calls outside that window change
            // nothing.
            if (timedOut)
            {
                timedOut = false;
                nayaxOnReady.Set();
            }
        }

        public override void onSessionBegin(int funds_avail)
        {
            logger.Info($"Nayax VPOS onSessionBegin");

            // ToIntegerCurrency gives the amount in cents, e.g. 12.50 becomes 1250, which is
            // passed as the last session argument.
            int cents = ToIntegerCurrency(amount);

            // Create new session for the given amount
            session = new vmc_vend_t.vend_session_t(
                1 /* beneficiary */,
                1 /* item number */,
                0 /* nominal price */,
              cents);

            vmc_instance.vend.vend_request(session);
            // SessionBegin is raised only after the vend request has been handed to the framework.
            SessionBegin?.Invoke(this, EventArgs.Empty);
        }

        public override void onSettlement(bool success)
        {
            logger.Info($"Nayax VPOS onSettlement");
        }

        public override bool onVendApproved(vmc_vend_t.vend_session_t session)
        {
            logger.Info($"Nayax VPOS onVendApproved");

            // Handlers run before true is returned to the framework.
            SaleTransactionCompleted?.Invoke(this, true);

            return true;
        }

        public override void onVendDenied(vmc_vend_t.vend_session_t session)
        {
            logger.Info($"Nayax VPOS onVendDenied");

            SaleTransactionCompleted?.Invoke(this, false);
        }

        public void Start()
        {
            // timedOut is set and the event reset before the task starts, so a signal left over
            // from an earlier run cannot end this wait early.
            timedOut = true;
            nayaxOnReady.Reset();

            Task.Factory.StartNew(() =>
            {
                vmc_instance.start();

                // Waits at most one minute; the return value is ignored, and timedOut alone
                // decides what happens next.
                nayaxOnReady.WaitOne(new TimeSpan(0, 1, 0));

                if (timedOut)
                {
                    string msg = "Timeout starting Nayax VPOS on " + serialPort + " exiting";

                    logger.Error(msg);

                    DeviceAlert?.Invoke(this, new DeviceAlertArgs("DeviceAlert", msg));

                    // Unattended kiosks require access to the UI thread to shutdown the background task.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Application.Current.Shutdown(); 
                        return;
                    });
                }
            });
        }

        public void SaleSession(decimal amount)
        {
            logger.Info($"Nayax VPOS SaleTransaction {amount:c}");

            this.amount = amount;
            // Only stores the amount and starts the session; the vend request follows in
            // onSessionBegin.
            vmc_instance.vend.session_start(0);
        }

        public void InfoSession()
        {
            logger.Info($"Nayax VPOS InfoTransaction");

            // Starts a session with argument 1 and, unlike SaleSession, leaves amount as it was.
            vmc_instance.vend.session_start(1);
        }

        /// <summary>
        /// Cancels the sale session.
        /// </summary>
        public void CancelSession()
        {
            logger.Info($"Nayax VPOS CancelSaleTransaction");

            vmc_instance.vend.session_cancel();
        }

        /// <summary>
        /// Opens the socket.
        /// </summary>
        public void OpenSocket()
        {
            short openStatus = vmc_instance.socket.open_socket(0, "203.0.113.10", 11000);
        }

        /// <summary>
        /// Transmits the specified data.
        /// </summary>
        /// <param name="data">The data.</param>
        public void Transmit(byte[] data)
        {
            data = new byte[]
                {
                    0x48,
                    0x65,
                    0x6C,
                    0x6C,
                    0x6F,
                    0x20,
                    0x57,
                    0x6F,
                    0x72,
                    0x6C,
                    0x64,
                    0x21
                }; // Hello World!
            if (data != null && data.Length != 0)
            {
                vmc_instance.socket.transmit(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Closes the socket.
        /// </summary>
        public void CloseSocket()
        {
            vmc_instance.socket.close_socket();
        }

        public bool Status()
        {
            return !this.timedOut;
        }

        public void Stop()
        {
            vmc_instance.stop();
        }

        public static int ToIntegerCurrency(decimal value)
        {
            // Rounds half away from zero: 0.125 becomes 12.5 cents and then 13, and -0.125 becomes
            // -13. Amounts above about 21,474,836.47 overflow int, and the cast throws.
            return (int)Math.Round(100 * value, MidpointRounding.AwayFromZero);
        }


        public override void onTransactionInfo(vmc_vend_t.vend_session_data_t data)
        {
            logger.Info($"Nayax VPOS onTransactionInfo");

            // Only a non-empty card UID raises CardRead; other transaction info is just logged.
            if (data.prop_card_uid != null && !string.IsNullOrEmpty(data.prop_card_uid))
            {
                string card = ConvertHexNumeric(data.prop_card_uid);
                logger.Info($"Transaction Info Card UID: {card}");

                CardRead?.Invoke(this, card);
            }
        }

        /// <summary>
        /// Reads the string as two-digit hex pairs and keeps only the characters that are letters
        /// or digits; e.g. "412D31" yields 'A', '-' and '1' and returns "A1". An odd length or a
        /// non-hex pair throws inside the loop, and the method then returns an empty string.
        /// </summary>
        private string ConvertHexNumeric(string hexString)
        {
            try
            {
                string _dataOut = string.Empty;
                for (int i = 0; i < hexString.Length; i += 2)
                {
                    string sub = hexString.Substring(i, 2);
                    char conv = Convert.ToChar(Convert.ToInt64(sub, 16));

                    // Ignore non-latin characters
                    if (char.IsLetterOrDigit(conv))
                        _dataOut = _dataOut + conv.ToString();
                }

                return _dataOut;
            }
            catch (Exception ex)
            { 
                // The failure is written to the console, not to the NLog logger.
                Console.WriteLine(ex.Message); 
            }

            return string.Empty;
        }
    }

    public class vmc_link_callback : vmc_link.vmc_link_events_t
    {
        private readonly static Logger logger = LogManager.GetCurrentClassLogger();
        private VPOS context;

        public vmc_link_callback(VPOS context)
        {
            this.context = context;
        }

        /// <summary>
        /// Raises VPOS.DeviceAlert and then restarts the framework. Start re-arms the one-minute
        /// wait, so if onReady does not follow in time, the application shuts down.
        /// </summary>
        public void onCommError()
        {
            string msg = "Nayax VPOS onCommError";

            logger.Error(msg);

            context.CreateDeviceAlert("DeviceAlert", msg);
            context.Stop();
            context.Start();
        }

        public void onReady(vmc_link.vpos_config_t config)
        {
            // The serial bytes are decoded as ASCII and reversed before being stored; e.g. bytes
            // reading "321CBA" give "ABC123".
            context.SerialNumber = reverse(Encoding.ASCII.GetString(config.vpos_serial, 0, config.vpos_serial.Length));
            logger.Info($"Nayax VPOS onCommReady: { context.SerialNumber}");
        }

        /// <summary>
        /// Reverses by UTF-16 code unit.
        /// </summary>
        public static string reverse(string s)
        {
            char[] charArray = s.ToCharArray();
            Array.Reverse(charArray);
            return new string(charArray);
        }
    }

    public class socket_callbacks_t : vmc_socket_t.socket_callbacks_t
    {
        private readonly static Logger logger = LogManager.GetCurrentClassLogger();
        private VPOS context;

        public socket_callbacks_t(VPOS context)
        {
            this.context = context;
        }

        public override void onFTPDone(bool success)
        {
        }
        public override void onReady()
        {
            logger.Info("Socket Ready");
        }

        public override bool onReceive(byte[] buffer, int size)
        {
            return false;
        }

        public override void onSocketClosed()
        {
            logger.Info("Socket Closed");
        }

        public override void onSocketError()
        {
            logger.Error("Socket Error");
        }

        public override void onSocketOpened()
        {
            logger.Info("Socket Opened");
        }
        public override void onTimerTick(long ms)
        {
        }
        public override void onTransmitDone(bool success)
        {
            logger.Info("Transmit Done");

            // Each completed transmit closes the socket, so every socket is used for a single
            // transmit.
            context.CloseSocket();
        }
    }

    public class time_update_callback : vmc_general_t.GeneralEvents
    {
        private readonly static Logger logger = LogManager.GetCurrentClassLogger();

        // DCS params, currently not supporiting the DCS params
        public void onDCSParamChange(int dcs_param, byte[] data)
        {
        }

        public void onTimeUpdate(byte year, byte month, byte day, byte hours, byte minutes, byte seconds)
        {
            // Prints the raw byte values in day/month/year order without converting them.
            logger.Debug($"receveid time: {day}/{month}/{year} {hours}:{minutes}:{seconds}");
        }

        public void onTransferData(byte[] data)
        {
        }
    }
}
