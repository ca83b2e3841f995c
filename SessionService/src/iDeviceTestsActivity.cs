/*
 * Session activity that reports device test results and refreshes the sensor board.
 */
using DeviceService.Devices;
using System;

namespace SessionService
{
    public interface iDeviceTestsActivity : iSessionActivity
    {
        event EventHandler<DeviceTestResult> TestPerformed;
        void RefreshSensorBoard();
    }
}
