using DeviceService.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceService.Devices
{
    /// <summary>
    /// A Castles terminal without the hardware. It completes every command at once, after Answer
    /// (set by the caller or a test) has filled in the command's answer, e.g. a sale's result; with
    /// no Answer a command completes as it is. Report tells the listening runner commands what the
    /// terminal sends unasked (a card swipe, a heartbeat).
    /// </summary>
    public class MockCastlesTerminal : DeviceAbstract, iCastlesTerminal
    {
        private readonly List<iSerialCommand> commands = new List<iSerialCommand>();
        private readonly Dictionary<string, RunnerCommand> runnerCommands = new Dictionary<string, RunnerCommand>();

        public string SerialNumber { get; set; }

        public bool Offline { get; set; }

        public int PendingTransactions { get; set; }

        public int CellularReception { get; set; }

        public string IpAddress { get; set; }

        public Action<iSerialCommand> Answer { get; set; }

        /// <summary>
        /// Every command submitted, oldest first.
        /// </summary>
        public List<iSerialCommand> Commands
        {
            get { lock (commands) { return commands.ToList(); } }
        }

        public void SubmitCommand(iSerialCommand command)
        {
            lock (commands)
            {
                commands.Add(command);
            }
            Answer?.Invoke(command);
            command.ProcessResponse(new byte[0]);
        }

        public void AddRunnerCommand(string name, RunnerCommand command)
        {
            lock (runnerCommands)
            {
                runnerCommands[name] = command;
            }
        }

        /// <summary>
        /// report fills in each listening runner command (zero Interval), which then completes.
        /// </summary>
        public void Report(Action<iSerialCommand> report)
        {
            List<RunnerCommand> listeners;
            lock (runnerCommands)
            {
                listeners = runnerCommands.Values.Where(x => x.Interval == TimeSpan.Zero).ToList();
            }
            foreach (var listener in listeners)
            {
                report(listener.SerialCommand);
                listener.SerialCommand.ProcessResponse(new byte[0]);
            }
        }

        public void setCommandDelay(int commandDelayMs)
        {

        }
    }
}
