/*
 * Drives a USB magnetic stripe reader that appears as a serial port. The constructor finds the
 * port through DeviceService.FindPnPDevice and builds a 9600-baud, 8-data-bit, no-parity,
 * one-stop-bit SerialPort without opening it. Start opens the port and sends a serial-number
 * request, and Stop closes it. Every incoming chunk passes through SerialPort_DataReceived, where
 * the shared isEnabled flag decides how it is read. While the flag is false, the chunk is taken as
 * the serial-number reply. While it is true, the chunk is treated as a pipe-delimited swipe,
 * turned into CardData and raised through MagstripeScanned, of which CardRead is only another
 * name.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using NLog;

namespace DeviceService.Devices
{
    public class HeartlandE3 : DeviceAbstract, iCardReader
    {
        const string deviceName = "Heartland E3 MSR (HPS-E3-M1)";

        private readonly static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private SerialPort sp;
        private string serialPort;
        private bool isEnabled;
        /// <summary>
        /// GetSerialNumber returns this placeholder until a 15-byte reply replaces it; it is 12
        /// characters long, the same length as a parsed serial number.
        /// </summary>
        private string serialNumber = "000000000000";

        const int DefaultBaudRate = 9600;
        const int DefaultDataBits = 8;
        const Parity DefaultParity = Parity.None;
        const StopBits DefaultStopBits = StopBits.One;

        public event EventHandler<CardData> MagstripeScanned;
        public event EventHandler<CardData> CardRead { add { MagstripeScanned += value; } remove { MagstripeScanned -= value; } }
        public event EventHandler<CardReadErrorTypes> CardReadError;

        public HeartlandE3()
        {
            try
            {
                // Searches by a fixed DeviceID pattern; each returned dictionary is then checked
                // below for a non-empty "Port" entry.
                var devices = DeviceService.FindPnPDevice("DeviceID", @"USB\VID_6352&PID_215C");
                if (devices.Any())
                {
                    if (devices.Count > 1)
                    {
                        logger.Warn($"Multiple {deviceName}s detected, Selecting the first available device from the list");
                    }

                    // Devices without a Port key, or with an empty one, are skipped, so the device
                    // chosen is not necessarily the first one listed.
                    var device = devices.Where(x => x.ContainsKey("Port") && !string.IsNullOrEmpty(x["Port"].ToString())).FirstOrDefault();
                    if (device != null && device.TryGetValue("Port", out object port))
                    {
                        serialPort = port.ToString();
                        logger.Info($"{deviceName} detected on port: {serialPort}, awaiting Start");
                        sp = new SerialPort(serialPort, DefaultBaudRate, DefaultParity, DefaultDataBits, DefaultStopBits);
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
            catch (Exception ex)
            {
                logger.Error(ex, $"An unhandled exception has occurred while attempting to setup {deviceName}");
                // Because the exception is rethrown, any instance that does get constructed has sp
                // assigned, which Start, Stop and the data handler rely on.
                throw;
            }
        }
        public string GetManufacturer()
        {
            return "Heartland";
        }

        public string GetSerialNumber()
        {
            return serialNumber;
        }

        public string GetMfgSerialNumber()
        {
            return string.Empty;
        }

        public override void Start()
        {
            // The handler is attached before the port opens, so the reply to the request sent in
            // GetSerial reaches SerialPort_DataReceived.
            sp.DataReceived += SerialPort_DataReceived;
            if (!sp.IsOpen)
            {
                try
                {
                    sp.Open();
                    // isEnabled is still false at this point and is set only after the 250 ms wait
                    // inside GetSerial, so the reply to this request lands in the serial-number
                    // branch of SerialPort_DataReceived.
                    GetSerial();
                }
                catch (UnauthorizedAccessException ex)
                {
                    logger.Error(ex, $"An error has occurred attempting to open the {deviceName} on port: {serialPort}");
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while attempting to Start {deviceName}");
                }
            }
            // The flag is set even when opening failed and was only logged; Status, not this flag,
            // reports whether the port is actually open.
            isEnabled = true;
        }

        public override void Stop()
        {
            // The flag is cleared before the handler is detached and the port closed, so data
            // arriving during shutdown is not raised as a swipe.
            isEnabled = false;
            sp.DataReceived -= SerialPort_DataReceived;
            if (sp.IsOpen)
            {
                try
                {
                    sp.Close();
                    logger.Info($"The {deviceName} was successfully stopped");
                }
                catch (UnauthorizedAccessException ex)
                {
                    logger.Error(ex, $"An error has occurred attempting to close the {deviceName} on port: {serialPort}");
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while attempting to Stop the {deviceName}");
                }
            }
        }

        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // ReadExisting returns only what is buffered when the event fires, so each swipe
                // is parsed from that single chunk of text.
                byte[] data = ASCIIEncoding.ASCII.GetBytes(sp.ReadExisting());
                if (data.Length != 0)
                {
                    if (isEnabled)
                    {
                        string track = ASCIIEncoding.ASCII.GetString(data);
                        logger.Info($"The {deviceName} read: {track.Length} bytes");

                        // Fields are used by index: 0 is masked track 1, 1 is track 1, 3 is masked
                        // track 2, 4 is track 2 and 9 is the key transmission block. A swipe with
                        // fewer than ten fields throws here; the catch below logs it and no event
                        // is raised.
                        List<string> tracks = track.Split('|').ToList();
                        // A masked track keeps the text from the first '%' (track 1) or ';' (track
                        // 2) onward. For example, "ab%B41^X?" becomes "%B41^X?", and a field
                        // without the sentinel gives an empty string.
                        CardData cardData = new CardData
                        {
                            Track1 = tracks[1],
                            Track1Masked = tracks[0].IndexOf("%") != -1 ? "%" + tracks[0].Substring(tracks[0].IndexOf('%') + 1) : string.Empty,
                            Track2 = tracks[4],
                            Track2Masked = tracks[3].IndexOf(";") != -1 ? ";" + tracks[3].Substring(tracks[3].IndexOf(';') + 1) : string.Empty,
                            KeyTransmissionBlock = tracks[9]
                        };

                        MagstripeScanned?.Invoke(this, cardData);
                    }
                    else
                    {
                        // The Serial Number is 15 bytes. The response shows “r3” + Serial Number
                        if (data.Length == 15)
                        {
                            // Dropping the first three bytes leaves a 12-character serial number
                            // from a 15-byte reply; a reply of any other length leaves the
                            // previous value in place.
                            serialNumber = ASCIIEncoding.ASCII.GetString(data.Skip(3).ToArray());
                            logger.Info($"{deviceName} - GetSerial retrieved {serialNumber} from the reader");
                        }
                        else
                        {
                            logger.Error($"Unable to retreive {deviceName} Serial Number");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"An unhandled exception has occurred with the {deviceName} while reading a card");
            }
        }

        private void GetSerial()
        {
            // These request bytes are written as given. The 250 ms wait afterwards gives the
            // reader time to answer before Start sets isEnabled.
            byte[] data = new byte[4];
            data[0] = 0xC2;
            data[1] = 0x00;
            data[2] = 0x01;
            data[3] = 0x73;

            sp.Write(data, 0, data.Length);
            Task.Delay(250).Wait();
        }

        public override bool Status()
        {
            // Returns false when no port name is known; otherwise it reports whether the port is
            // open right now, so an instance whose Start failed to open the port reads false.
            if (String.IsNullOrEmpty(serialPort))
            {
                return false;
            }

            return sp != null && sp.IsOpen;
        }
    }
}
