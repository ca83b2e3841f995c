using System.Collections.Generic;

namespace TemperatureMonitorService
{
    /// <summary>
    /// Probe ids are the fixed numbers 1 to 5; the same id keys the temperature dictionary, the
    /// lock checks and the resets.
    /// </summary>
    public interface iTemperatureMonitorService
    {
        /// <summary>
        /// Event handlers for temperature lockout events
        /// </summary>
        event System.EventHandler<string> TemperatureLockoutTriggered;
        /// <summary>
        /// Raised on every poll while a probe is unlocked and at or above its max, so it can repeat
        /// each minute; the string is a readable message.
        /// </summary>
        event System.EventHandler<string> TemperatureThresholdExceeded;
        /// <summary>
        /// returns a List of all configured TemperatureMonitors
        /// </summary>
        List<TemperatureMonitor> TemperatureMonitors { get; }
        /// <summary>
        /// Returns a Dictionary of int, decimal? where int is the TemperatureSensor number and decimal represents current temperature
        /// </summary>
        /// <returns>Dictionary representing bag number and temperature</returns>
        Dictionary<int, decimal?> GetTemperatures();
        /// <summary>
        /// Resets lockout for all temperature monitors
        /// </summary>
        void ResetAllTempLocks();
        /// <summary>
        /// Resets lockout on a single temperature monitor
        /// </summary>
        /// <param name="id">Int representing TemperatureMonitor bag number</param>
        void ResetTempSensorLock(int id);
        /// <summary>
        /// Checks if the designated TemperatureMonitor is locked to specific products
        /// </summary>
        /// <param name="id">Int representing TemperatureMonitor bag number for lock</param>
        /// <returns>bool</returns>
        bool IsTempSensorLocked(int id);
        /// <summary>
        /// Starts the service
        /// </summary>
        void Start();
        /// <summary>
        /// Stops the service
        /// </summary>
        void Stop();
    }
}
