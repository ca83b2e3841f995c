/*
 * Chooses the door-switch implementation named in configuration and always hands back an instance.
 * The sensor-board switch is built from the device service's sensor board. None, the mock setting,
 * an unrecognized value or any exception during construction all yield a MockDoorSwitch. The last
 * two cases also create a device alert, which is logged.
 */
using NLog;

namespace DeviceService.Devices
{
    public static class DoorSwitch
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public static iDoorSwitch Factory(Kiosk.Configuration.KioskConfiguration kioskConfiguration, iDeviceService deviceService)
        {
            iDoorSwitch doorSwitch = null;

            logger.Info($"Doorswitch loading config, selecting device {kioskConfiguration.DoorSwitch}");

            try
            {
                switch (kioskConfiguration.DoorSwitch)
                {
                    case Kiosk.Configuration.doorSwitchTypes.VE1015234DoorSwitch:
                        // If the sensor board is not a VE1015234, the cast throws; that lands in
                        // the catch below, which falls back to the mock.
                        doorSwitch = new VE1015234DoorSwitch((VE1015234)deviceService.GetDevice<iSensorBoard>());

                        break;

                    case Kiosk.Configuration.doorSwitchTypes.None:
                    case Kiosk.Configuration.doorSwitchTypes.MockDoorSwitch:
                        doorSwitch = new MockDoorSwitch();

                        break;

                    default:
                        doorSwitch = new MockDoorSwitch();

                        logger.Error(deviceService.CreateDeviceServiceAlert("DeviceAlert", $"DoorSwitch ConfigFailure - Configuration unrecognized {kioskConfiguration.DoorSwitch}"));

                        break;
                }
            }
            catch (System.Exception ex)
            {
                doorSwitch = new MockDoorSwitch(); // If we can't initialize the actual device then load Mock device

                logger.Error(ex, deviceService.CreateDeviceServiceAlert("DeviceAlert", "DoorSwitch Failed - Failed to initialize"));
            }

            return doorSwitch;
        }
    }
}
