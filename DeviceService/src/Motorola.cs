/*
 * Reads barcodes from one or more serial scanners found by USB identifiers. The constructor builds
 * an unopened SerialPort for each match that has a port. Start subscribes each port to
 * DataReceived, opens it and starts a loop that reopens closed ports every ten seconds. Stop
 * cancels that loop, unsubscribes and closes the ports. Received text has its CR-LF pairs removed
 * and is raised as BarcodeScanned unless it comes within one second of the last raised scan. All
 * ports share one handler and one last-scan time.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceService.Devices
{
    public class Motorola : DeviceAbstract, iBarcodeScanner
    {
        public event EventHandler<string> BarcodeScanned;

        private CancellationTokenSource cts;
        private TaskScheduler scheduler;
        private List<SerialPort> serialPorts;
        /// <summary>
        /// MinValue lets the first scan always pass the one-second check.
        /// </summary>
        private DateTime lastBarcodeScanned = DateTime.MinValue;
        private TimeSpan timeoutBetweenScans = new TimeSpan(0, 0, 1);

        private const string deviceName = "Motorola/Symbol Barcode Scanner";
        private const int DefaultBaudRate = 9600;
        private const Parity DefaultParity = Parity.None;
        private const int DefaultDataBits = 8;
        private const StopBits DefaultStopBits = StopBits.One;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public Motorola()
        {
            serialPorts = new List<SerialPort>();

            var devices = DeviceService.FindPnPDevice("DeviceID", "USB\\VID_05E0&PID_1701"); //Find Motorola via VID/PID

            if (devices.Any()) // Check to see if any Motorola Barcode Scanner devices were detected on the system
            {
                // Matches with no Port or an empty one are dropped. If none remain, the list stays
                // empty without an exception, and Status then reports false.
                var motorolaDevices = devices.Where(x => x.ContainsKey("Port") && !string.IsNullOrEmpty(x["Port"].ToString())).ToList(); // Check to see if any Motorola Barcode Scanner devices were detected with an available port (In off state devices available port lists as N/A)

                if (motorolaDevices.Any())
                {
                    foreach (var device in motorolaDevices) // Iterate thru all Motorola Barcode Scanners found with COM ports connected to the system, main scanner could have been disconnected and be a standard keyboard or another device could be attached
                    {
                        if (device.TryGetValue("Port", out object port)) // Set the port based on valid Motorola Barcode Scanners
                        {
                            string comPort = port.ToString();

                            if (!string.IsNullOrEmpty(comPort))
                            {
                                logger.Info($"Motorola/Symbol Barcode Scanner detected on port: {comPort}, awaiting Start");

                                // Every port uses 9600 baud, no parity, 8 data bits and one stop
                                // bit; nothing is opened until Start.
                                serialPorts.Add(new SerialPort(comPort, DefaultBaudRate, DefaultParity, DefaultDataBits, DefaultStopBits));
                            }
                        }
                    }
                }
            }
            else
            {
                // Only a complete absence of matches throws; matches without ports do not.
                throw new Exception("No available Motorola/Symbol Barcode Scanners detected, please connect scanner");
            }
        }

        public override void Start()
        {
            cts = new CancellationTokenSource();
            scheduler = TaskScheduler.Default;

            foreach (var serialPort in serialPorts)
            {
                // The handler is attached even if the open below fails, so a port the poller
                // reopens later delivers scans without subscribing again.
                serialPort.DataReceived += SerialPort_DataReceived;

                if (!serialPort.IsOpen)
                {
                    try
                    {
                        serialPort.Open();
                    }
                    catch (UnauthorizedAccessException ua)
                    {
                        logger.Error(ua, "An error has occurred attempting to open the Motorola/Symbol Barcode Scanner on port: " + serialPort.PortName);
                    }
                    catch (Exception e)
                    {
                        logger.Error(e, "An unhandled exception has occurred while attemting to Start the Motorola/Symbol Barcode Scanner");
                    }
                }
            }

            // LongRunning asks for a dedicated thread, since the loop blocks for its whole life.
            Task.Factory.StartNew(() => { StatusPoller(); }, cts.Token, TaskCreationOptions.LongRunning, scheduler);
        }

        private void StatusPoller()
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    foreach (var serialPort in serialPorts)
                    {
                        if (!serialPort.IsOpen)
                        {
                            logger.Error("The Motorola/Symbol Barcode Scanner has become disconnected, attempting to reopen");

                            // A failing Open ends the pass through the list, and the remaining
                            // ports are tried again ten seconds later.
                            serialPort.Open();
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, "An error has occurred attempting to reopen the Motorola/Symbol Barcode Scanner");
                }

                // The wait on the token's handle returns at once when Stop cancels.
                cts.Token.WaitHandle.WaitOne(10000);
            }
        }

        public override void Stop()
        {
            cts.Cancel();

            foreach (var serialPort in serialPorts)
            {
                // Each port is unsubscribed and closed on its own, and a close failure is logged
                // without stopping the rest.
                serialPort.DataReceived -= SerialPort_DataReceived;

                if (serialPort.IsOpen)
                {
                    try
                    {
                        serialPort.Close();

                        logger.Info("The Motorola/Symbol Barcode Scanner was successfully stopped");
                    }
                    catch (UnauthorizedAccessException ua)
                    {
                        logger.Error(ua, "An error has occurred attempting to close the Motorola/Symbol Barcode Scanner on port: " + serialPort.PortName);
                    }
                    catch (Exception e)
                    {
                        logger.Error(e, "An unhandled exception has occurred while attempting to Stop the Motorola/Symbol Barcode Scanner");
                    }
                }
            }
        }

        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                SerialPort sp = (SerialPort)sender;

                // BytesToRead is read once, to size the array. Bytes that arrive after that stay
                // in the buffer for the next event.
                byte[] sarr = new byte[sp.BytesToRead];

                sp.Read(sarr, 0, sarr.Length);

                // Remove trailing line feed
                string scan = Encoding.ASCII.GetString(sarr).Replace("\r\n", string.Empty);
                DateTime dateTime = DateTime.Now;

                logger.Info($"The {deviceName} read: {scan} @ {dateTime.ToLongDateString()}");

                // Example: a scan raised at 12.0 s sets the mark, so data at 12.6 s is dropped,
                // while data at 13.2 s is raised and moves the mark. Dropped scans leave the mark
                // where it was, and the mark is taken from the clock again rather than from
                // dateTime.
                if (lastBarcodeScanned.Add(timeoutBetweenScans) < dateTime)
                {
                    lastBarcodeScanned = DateTime.Now;

                    BarcodeScanned?.Invoke(this, scan);
                }
                else
                {
                    logger.Warn($"Scan event fired before timeout {timeoutBetweenScans}, not passing event");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred with the Motorola/Symbol Barcode Scanner while scanning a barcode");
            }
        }

        /// <summary>
        /// A barcode typed in by hand is raised as it is, without the one-second window.
        /// </summary>
        public void ScanBarcode(string barcode)
        {
            // It also leaves the last-scan mark unchanged, so a typed barcode does not hold back
            // the next scanned one.
            BarcodeScanned?.Invoke(this, barcode);
        }

        public bool Status()
        {
            bool ret = false;

            // Returns true if at least one port is open, and false for an empty list.
            foreach (var serialPort in serialPorts)
            {
                if (serialPort.IsOpen)
                {
                    ret = true;
                }
            }

            return ret;
        }
    }
}
