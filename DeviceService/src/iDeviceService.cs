using DeviceService.Devices;
using System;

namespace DeviceService
{
    /// <summary>
    /// The kiosk's devices: each kind is added once from its factory, and every service finds it
    /// with GetDevice. Alerts of the devices and of the factories come out of DeviceServiceAlert.
    /// </summary>
    public interface iDeviceService
    {
        event EventHandler<DeviceAlertArgs> DeviceServiceAlert;

        void AddDevice(iDevice device);
        /// <summary>
        /// The first device added that is a T, or null when there is none.
        /// </summary>
        T GetDevice<T>();
        void StartAll();
        void StopAll();
        void RemoveAll();
        /// <summary>
        /// Raises DeviceServiceAlert and returns the alert as text, for the caller's log line.
        /// </summary>
        string CreateDeviceServiceAlert(string subject, string body);
        string GetMacAddress();
        /// <summary>
        /// 0 when TeamViewer is not installed.
        /// </summary>
        long GetTeamViewerId();
    }
}
