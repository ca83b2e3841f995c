/*
 * Common contract of devices: start, stop, a status check and alerts.
 */
using System;

namespace DeviceService.Devices
{
    public interface iDevice
    {
        event EventHandler<DeviceAlertArgs> DeviceAlert;

        void Start();
        void Stop();
        bool Status();
    }
}
