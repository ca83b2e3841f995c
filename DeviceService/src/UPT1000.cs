/*
 * Drives a Castles UPT1000 terminal over a serial port at 115200 baud, 8 data bits, no parity and
 * one stop bit. The constructor only checks that the port exists and creates it. Start builds a
 * SerialCommandRunner over the port, opens the port, then starts the runner. Commands, runner
 * commands and the command delay all pass straight to that runner. Stop stops the runner before
 * closing the port.
 */
using DeviceService.Helpers;
using Kiosk.Configuration;
using System;
using System.IO.Ports;
using System.Linq;

namespace DeviceService.Devices
{
    public class UPT1000 : DeviceAbstract, iCastlesTerminal
    {
        private const string deviceName = "Castlestech UPT1000";
        private readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private SerialPort sp;
        private string comPort;
        private const int DefaultBaudRate = 115200;
        private const int DefaultDataBits = 8;
        private const Parity DefaultParity = Parity.None;
        private const StopBits DefaultStopBits = StopBits.One;

        private SerialCommandRunner serialCommandRunner;

        public override event EventHandler<DeviceAlertArgs> DeviceAlert;

        public string SerialNumber { get; set; }

        public bool Offline { get; set; }

        public int PendingTransactions { get; set; }

        public int CellularReception { get; set; }

        public string IpAddress { get; set; }

        /// <summary>
        /// The port must already be among the system's serial port names. Otherwise the constructor
        /// throws, and CastlesTerminal.Factory falls back to the mock. The port is created here but
        /// not opened.
        /// </summary>
        public UPT1000(string comPort)
        {
            // Names are compared ignoring case, so "com3" matches COM3.
            if (SerialPort.GetPortNames().Contains(comPort, StringComparer.OrdinalIgnoreCase))
            {
                this.comPort = comPort;
                logger.Info($"{deviceName} configured on existing COM port {comPort} - attempting to open");
                sp = new SerialPort(comPort, DefaultBaudRate, DefaultParity, DefaultDataBits, DefaultStopBits);
            }
            else
            {
                throw new Exception($"No available {deviceName}s detected, please connect scanner");
            }
        }

        /// <summary>
        /// A new runner is made over the port on every Start from a closed port. Open and runner
        /// failures are logged and not thrown, so a failed Open leaves Status false.
        /// </summary>
        public override void Start()
        {
            if (!sp.IsOpen)
            {
                try
                {
                    serialCommandRunner = new SerialCommandRunner(sp);
                    sp.Open();
                    serialCommandRunner.Start();
                }
                catch (UnauthorizedAccessException ex)
                {
                    logger.Error(ex, $"An error has occurred attempting to open the {deviceName} on port: {comPort}");
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while attemting to Start the {deviceName}");
                }
            }
        }

        public override void Stop()
        {
            // The runner is stopped before the port closes, when Start has created one.
            serialCommandRunner?.Stop();
            
            if (sp.IsOpen)
            {
                try
                {
                    sp.Close();
                    logger.Info($"The {deviceName} was successfully stopped");
                }
                catch (UnauthorizedAccessException ex)
                {
                    logger.Error(ex, $"An error has occurred attempting to close the {deviceName} on port: {comPort}");
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while attempting to Stop the {deviceName}");
                }
            }
        }

        /// <summary>
        /// True only while the port exists and is open.
        /// </summary>
        public override bool Status()
        {
            return string.IsNullOrEmpty(comPort) ? false : sp != null && sp.IsOpen;
        }
                
        /// <summary>
        /// SubmitCommand, AddRunnerCommand and setCommandDelay all use the runner that Start
        /// creates, so Start must run before any of them.
        /// </summary>
        public void SubmitCommand(iSerialCommand command)
        {
            serialCommandRunner.SubmitCommand(command);
        }

        public void AddRunnerCommand(string name, RunnerCommand command)
        {
            serialCommandRunner.AddRunnerCommand(name, command);
        }

        public void setCommandDelay(int commandDelayMs)
        {
            serialCommandRunner.setCommandDelay(commandDelayMs);
        }
    }
}
