/*
 * Contract for a device test step that reports each result through TestPerformed.
 */
using Kiosk.Ui.Helpers;
using SessionService;
using System;

namespace Kiosk.Ui.Activities
{
    public interface iDeviceTestsActivity : iSessionActivity
    {
        event EventHandler<DeviceTestResult> TestPerformed;

        void RefreshSensorBoard();
    }
}
