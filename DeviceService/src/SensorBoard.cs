/*
 * Picks the iSensorBoard implementation named by KioskConfiguration.SensorBoard and logs the
 * setting first. VE1015234 is built for that setting and MockSensorBoard for every other case.
 */
using Kiosk.Configuration;
using System;

namespace DeviceService.Devices
{
    public static class SensorBoard
    {
        private readonly static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Never returns null. An unrecognized setting or a throwing VE1015234 constructor yields
        /// MockSensorBoard with an alert logged; an explicit Mock or None setting logs none.
        /// </summary>
        public static iSensorBoard Factory(KioskConfiguration kioskConfiguration, iDeviceService deviceService)
        {
            iSensorBoard sensorboard = null;
            // Logged before the switch, so the chosen setting appears in the log even if
            // construction then fails.
            logger.Info($"SensorBoard loading config, selecting device {kioskConfiguration.SensorBoard}");
            try
            {
                switch (kioskConfiguration.SensorBoard)
                {
                    case sensorBoardTypes.None:
                    case sensorBoardTypes.Mock:
                        sensorboard = new MockSensorBoard();
                        break;
                    // This is the only branch that builds VE1015234; if its constructor throws,
                    // the catch below substitutes the mock and logs an alert.
                    case sensorBoardTypes.VE1015234:
                        sensorboard = new VE1015234();
                        break;
                    default:
                        sensorboard = new MockSensorBoard();
                        // The alert names the setting, since this branch handles any enum value
                        // besides None, Mock and VE1015234.
                        logger.Error(deviceService.CreateDeviceServiceAlert("DeviceAlert", $"SensorBoard ConfigFailure - Failed to initialize {kioskConfiguration.SensorBoard}"));
                        break;
                }
            }
            catch (Exception ex)
            {
                sensorboard = new MockSensorBoard();
                logger.Error(ex, deviceService.CreateDeviceServiceAlert("DeviceAlert", $"SensorBoard failed to initialize {kioskConfiguration.SensorBoard}"));
            }
            return sensorboard;
        }
    }
}
