using DeviceService.Helpers;

namespace DeviceService.Devices
{
    public class MockCastlesTerminal : DeviceAbstract, iCastlesTerminal
    {
        public string SerialNumber { get; set; }

        public bool Offline { get; set; }

        public int PendingTransactions { get; set; }

        public int CellularReception { get; set; }

        public string IpAddress { get; set; }

        public void SubmitCommand(iSerialCommand command)
        {
        }

        public void AddRunnerCommand(string name, RunnerCommand command)
        {

        }

        public void setCommandDelay(int commandDelayMs)
        {

        }
    }
}
