using System;

namespace DeviceService.Devices
{
    public class MockDoorSwitch : DeviceAbstract, iDoorSwitch
    {
        public event EventHandler DoorOpened;
        public event EventHandler DoorClosed;

        public bool IsDoorOpen { get { return false; } }

        public MockDoorSwitch()
        { }
    }
}
