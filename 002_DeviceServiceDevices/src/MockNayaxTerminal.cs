using System;

namespace DeviceService.Devices
{
    public class MockNayaxTerminal : DeviceAbstract, iNayaxTerminal
    {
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
            // dummy implementation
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
