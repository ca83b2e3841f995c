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

        /// <summary>
        /// Test hooks that raise the door events; IsDoorOpen stays false.
        /// </summary>
        public void OnDoorOpened()
        {
            DoorOpened?.Invoke(this, EventArgs.Empty);
        }

        public void OnDoorClosed()
        {
            DoorClosed?.Invoke(this, EventArgs.Empty);
        }
    }
}
