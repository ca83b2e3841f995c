using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DeviceService.Devices
{
    /// <summary>
    /// The VE1015234 sensor board (temperature probes and door sensor). Its hardware and protocol
    /// can't be had here, so this is the plainest board that finds no device: the constructor
    /// throws, and SensorBoard.Factory falls back to MockSensorBoard (and DoorSwitch.Factory to
    /// MockDoorSwitch).
    /// </summary>
    public class VE1015234 : DeviceAbstract, iSensorBoard, INotifyPropertyChanged
    {
        private const string noBoard = "No available VE1015234 Sensor Board detected, please connect the board";

        public event PropertyChangedEventHandler PropertyChanged;

        public bool CurrentDoorState { get; }

        public VE1015234()
        {
            throw new Exception(noBoard);
        }

        public Dictionary<int, decimal?> GetTemperatures(Dictionary<int, decimal?> offsets)
        {
            throw new InvalidOperationException(noBoard);
        }
    }
}
