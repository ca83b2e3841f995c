using System;

namespace DeviceService.Devices
{
    /// <summary>
    /// A Nayax terminal without the hardware: a sale session begins at once and completes approved
    /// or declined as Approve (set by the caller or a test) says.
    /// </summary>
    public class MockNayaxTerminal : DeviceAbstract, iNayaxTerminal
    {
        public bool Approve { get; set; } = true;

        public event EventHandler<bool> SaleTransactionCompleted;
        public event EventHandler<string> CardRead;
        public event EventHandler SessionBegin;

        public string GetSerialNumber()
        {
            return string.Empty;
        }

        public void Start() { }

        public void SaleSession(decimal amount)
        {
            SessionBegin?.Invoke(this, EventArgs.Empty);
            SaleTransactionCompleted?.Invoke(this, Approve);
        }

        public void InfoSession()
        {
            // dummy implementation
        }

        /// <summary>
        /// Always reports healthy, unlike VPOS, whose status depends on startup.
        /// </summary>
        public bool Status()
        {
            return true;
        }

        public void Stop() { }

        public void CancelSession()
        {
            // dummy implementation
        }

        public void OpenSocket()
        {
            // dummy implementation
        }

        public void Transmit(byte[] data)
        {
            // dummy implementation
        }
    }
}
