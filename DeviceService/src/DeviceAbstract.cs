using System;

namespace DeviceService.Devices
{
    /// <summary>
    /// A device that does nothing on Start and Stop and reports itself ready, as the mocks are.
    /// Drivers override what they use.
    /// </summary>
    public abstract class DeviceAbstract : iDevice
    {
        public virtual event EventHandler<DeviceAlertArgs> DeviceAlert;

        public virtual void Start()
        {
        }

        public virtual void Stop()
        {
        }

        public virtual bool Status()
        {
            return true;
        }
    }
}
