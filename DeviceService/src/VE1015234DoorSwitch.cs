/*
 * Turns the sensor board's door-state property changes into DoorOpened and DoorClosed events plus
 * a matching device alert; Start and Stop only attach and detach the property-change handler.
 * IsDoorOpen begins false and follows the board only when a change notification arrives, so before
 * the first one it may differ from the board.
 */
using System;
using System.ComponentModel;

namespace DeviceService.Devices
{
    public class VE1015234DoorSwitch : DeviceAbstract, iDoorSwitch
    {
        private VE1015234 sensorBoard;

        public event EventHandler DoorOpened;
        public event EventHandler DoorClosed;
        public override event EventHandler<DeviceAlertArgs> DeviceAlert;

        public bool IsDoorOpen { get; private set; }

        public VE1015234DoorSwitch(VE1015234 sensorBoard)
        {
            this.sensorBoard = sensorBoard;
        }

        private void SensorBoard_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentDoorState")
            {
                // Events fire only when the board's state differs from the stored one, and the
                // stored value decides the direction. Example: stored false with the board at true
                // raises DoorOpened and its alert, then stores true; a repeat notification with
                // true raises nothing.
                if (this.IsDoorOpen != sensorBoard.CurrentDoorState)
                {
                    if (this.IsDoorOpen)
                    {
                        DoorClosed?.Invoke(this, EventArgs.Empty);

                        DeviceAlert?.Invoke(this, new DeviceAlertArgs("DoorClosed", ""));
                    }
                    else
                    {
                        DoorOpened?.Invoke(this, EventArgs.Empty);

                        DeviceAlert?.Invoke(this, new DeviceAlertArgs("DoorOpened", ""));
                    }

                    this.IsDoorOpen = sensorBoard.CurrentDoorState;
                }
            }
        }

        public override void Start()
        {
            sensorBoard.PropertyChanged += this.SensorBoard_PropertyChanged;
        }

        public override void Stop()
        {
            sensorBoard.PropertyChanged -= this.SensorBoard_PropertyChanged;
        }
    }
}
