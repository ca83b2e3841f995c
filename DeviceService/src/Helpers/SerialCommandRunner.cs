/*
 * Each pass of Run first queues every interval command that is due, then runs one queued command
 * if there is one, and otherwise reads once and hands any bytes to the listeners (zero Interval).
 * Execute owns the port until its command returns true from ProcessResponse or times out, so
 * listeners get only bytes read between commands. SubmitCommand and AddRunnerCommand may be called
 * from other threads, since both collections are concurrent. Start must run before anything queued
 * is executed.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceService.Helpers
{
    /// <summary>
    /// Runs commands on one open serial port, one at a time: waits the command delay, writes the
    /// command, then reads until the command has its answer or its Timeout passes. Between
    /// commands whatever arrives goes to the listening runner commands. The port is read by
    /// polling, as Mono never raises SerialPort.DataReceived.
    /// </summary>
    public class SerialCommandRunner
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Each Read blocks at most this long, so an idle pass of Run takes about 100 ms before it
        /// checks for cancellation again.
        /// </summary>
        private const int readTimeoutMs = 100;

        private readonly SerialPort serialPort;
        private readonly BlockingCollection<iSerialCommand> commands = new BlockingCollection<iSerialCommand>();
        private readonly ConcurrentDictionary<string, RunnerCommand> runnerCommands = new ConcurrentDictionary<string, RunnerCommand>();
        private CancellationTokenSource cts;
        private int commandDelayMs;

        public SerialCommandRunner(SerialPort serialPort)
        {
            this.serialPort = serialPort;
        }

        public void Start()
        {
            cts = new CancellationTokenSource();
            // Set before the loop starts so that an empty port makes Read time out and return no
            // bytes instead of blocking.
            serialPort.ReadTimeout = readTimeoutMs;
            Task.Factory.StartNew(Run, cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// Safe before Start. Commands still queued are not run.
        /// </summary>
        public void Stop()
        {
            cts?.Cancel();
        }

        public void SubmitCommand(iSerialCommand command)
        {
            commands.Add(command);
        }

        /// <summary>
        /// A runner command of the same name is replaced.
        /// </summary>
        public void AddRunnerCommand(string name, RunnerCommand command)
        {
            runnerCommands[name] = command;
        }

        public void setCommandDelay(int commandDelayMs)
        {
            this.commandDelayMs = commandDelayMs;
        }

        /// <summary>
        /// Hex pairs such as "02-1A-03"; empty for null.
        /// </summary>
        public static string PrintByteArray(byte[] bytes)
        {
            return bytes == null ? string.Empty : BitConverter.ToString(bytes);
        }

        private void Run()
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    // LastRun starts at DateTime.MinValue, so a new interval command is due on the
                    // first pass. For example, with Interval 30 s and LastRun 10:00:00, it is
                    // queued again on the first pass at or after 10:00:30.
                    foreach (var due in runnerCommands.Values.Where(x => x.Interval > TimeSpan.Zero && DateTime.Now - x.LastRun >= x.Interval))
                    {
                        due.LastRun = DateTime.Now;
                        commands.Add(due.SerialCommand);
                    }

                    if (commands.TryTake(out iSerialCommand command))
                    {
                        Execute(command);
                    }
                    else
                    {
                        // Reached only when the queue is empty; this read returns an empty array
                        // after about 100 ms if nothing arrived.
                        byte[] unasked = Read();
                        foreach (var listener in runnerCommands.Values.Where(x => unasked.Length > 0 && x.Interval == TimeSpan.Zero))
                        {
                            listener.SerialCommand.ProcessResponse(unasked);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred on {serialPort.PortName}");
                    // Pauses a second so a failing port does not spin the loop; Stop ends the wait
                    // early.
                    cts.Token.WaitHandle.WaitOne(1000);
                }
            }
        }

        private void Execute(iSerialCommand command)
        {
            // The delay ends early on Stop, and the command is still written.
            cts.Token.WaitHandle.WaitOne(commandDelayMs);

            byte[] request = command.GetCommand();
            // A listen-only command writes zero bytes, so only its Timeout wait follows.
            serialPort.Write(request, 0, request.Length);
            logger.Debug($"{serialPort.PortName} sent {PrintByteArray(request)}");

            DateTime deadline = DateTime.Now + command.Timeout;
            while (DateTime.Now < deadline && !cts.IsCancellationRequested)
            {
                byte[] response = Read();
                // A false return means the answer is still partial, so reading continues and the
                // next chunk is handed over.
                if (response.Length > 0 && command.ProcessResponse(response))
                {
                    return;
                }
            }

            // Reached on timeout or Stop; the null tells the command that no answer came.
            command.ProcessResponse(null);
        }

        private byte[] Read()
        {
            var buffer = new byte[4096];
            try
            {
                int count = serialPort.BaseStream.Read(buffer, 0, buffer.Length);
                // A chunk holds at most 4096 bytes, so a longer answer arrives over several reads.
                return buffer.Take(count).ToArray();
            }
            catch (TimeoutException)
            {
                return new byte[0];
            }
        }
    }
}
