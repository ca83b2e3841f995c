/*
 * Wraps the MagTek MTSCRA USB reader. The constructor wires the connection-state and device-list
 * handlers, asks for the USB device list and throws if none came back. Start attaches
 * OnDataReceived and opens the device, after which each swipe becomes a CardData raised on
 * MagstripeScanned. The connection-state handler keeps serialNumber in step with the link, setting
 * it on connect and clearing it on disconnect, and Status reads only that field.
 */
using MTLIB;
using MTSCRANET;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceService.Devices
{
    /// <summary>
    /// MagTek USB magstripe reader. Status depends on the serial number that is set when the device
    /// connects and cleared when it disconnects.
    /// </summary>
    public class Dynascan : DeviceAbstract, iCardReader
    {
        public event EventHandler<CardData> MagstripeScanned;
        /// <summary>
        /// CardRead forwards add and remove to MagstripeScanned, so a handler on either event
        /// receives the same swipes.
        /// </summary>
        public event EventHandler<CardData> CardRead { add { MagstripeScanned += value; } remove { MagstripeScanned -= value; } }
        public event EventHandler<CardReadErrorTypes> CardReadError;

        private MTSCRA reader;
        /// <summary>
        /// Starts empty so that Status is false until a Connected state arrives.
        /// </summary>
        private string serialNumber = string.Empty;
        private const string deviceName = "Dynascan Magstripe Reader";
        private List<MTDeviceInformation> deviceList;
        private const string manufacturer = "Magtek";

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public Dynascan()
        {
            reader = new MTSCRA();
            reader.setConnectionType(MTConnectionType.USB);
            reader.OnDeviceConnectionStateChanged += Reader_OnDeviceConnectionStateChanged;
            reader.OnDeviceList += Reader_OnDeviceList;

            // The constructor checks deviceList right after this call, so it throws unless
            // OnDeviceList filled the list before requestDeviceList returned.
            reader.requestDeviceList(MTConnectionType.USB);

            if (deviceList == null || !deviceList.Any())
            {
                throw new Exception("No available Dynascan Magstripe Reader detected, please connect scanner");
            }
        }

        private void OnDataReceived(Object sender, IMTCardData cardData)
        {
            logger.Info($"The {deviceName} read: {cardData.getData().Length} bytes");

            // Each run of nine asterisks in the masked track 2 becomes six, for example
            // "123456*********1234" becomes "123456******1234".
            MagstripeScanned?.Invoke(this, new CardData
            {
                Track1 = cardData.getTrack1(),
                Track1Masked = cardData.getTrack1Masked(),
                Track2 = cardData.getTrack2(),
                Track2Masked = cardData.getTrack2Masked().Replace("*********", "******"),
                Track3 = cardData.getTrack3(),
                Track3Masked = cardData.getTrack3Masked(),
                KeySerialNumber = cardData.getKSN()
            });
        }

        /// <summary>
        /// Overwrites the list on every callback, so the constructor only sees the list from the
        /// last OnDeviceList call.
        /// </summary>
        private void Reader_OnDeviceList(object sender, MTConnectionType connectionType, List<MTDeviceInformation> deviceList)
        {
            this.deviceList = deviceList;
        }

        private void Reader_OnDeviceConnectionStateChanged(object sender, MTConnectionState state)
        {
            logger.Info("Dynascan Magstripe Reader Connection State: " + state.ToString());

            switch (state)
            {
                case MTConnectionState.Disconnected:

                    // After a disconnect Stop detaches the data handler. Swipes are not delivered
                    // again until Start is called.
                    logger.Warn("Dynascan Magstripe Reader Disconnected Stopping Device, clearing SerialNumber");

                    serialNumber = string.Empty;
                    Stop();

                    break;

                case MTConnectionState.Connected:

                    // Any non-empty serial makes Status true from here on, until a disconnect
                    // clears it.
                    serialNumber = reader.getDeviceSerial();

                    break;
            }
        }

        public override void Start()
        {
            // Stop removes this handler, so a Start after Stop attaches it again once.
            reader.OnDataReceived += OnDataReceived;

            try
            {
                // Open failures are logged and not rethrown, so Start returns normally and Status
                // stays false until a connect event sets the serial.
                reader.openDevice();

                logger.Info("Dynascan Magstripe Reader Started Successfully");
            }
            catch (UnauthorizedAccessException ua)
            {
                logger.Error(ua, "An error has occurred attempting to open the Dynascan Magstripe Reader");
            }
            catch (Exception e)
            {
                logger.Error(e, "An unhandled exception has occurred while attempting to start Dynascan Magstripe Reader");
            }
        }

        public override void Stop()
        {
            reader.OnDataReceived -= OnDataReceived;

            // The data handler is detached even when the device is not connected. Only closeDevice
            // depends on the connection.
            if (reader.isDeviceConnected())
            {
                try
                {
                    reader.closeDevice();

                    logger.Info("Dynascan Magstripe Reader was successfully stopped");
                }
                catch (Exception e)
                {
                    logger.Error(e, "An unhandled exception has occurred while attempting to stop the Dynascan Magstripe Reader");
                }
            }
        }

        /// <summary>
        /// True only while a serial number has been read on connect.
        /// </summary>
        public override bool Status()
        {
            return !string.IsNullOrEmpty(GetSerialNumber());
        }

        public string GetManufacturer()
        {
            return manufacturer;
        }

        public string GetSerialNumber()
        {
            return serialNumber;
        }

        public string GetMfgSerialNumber()
        {
            // There is no manufacturer serial for this device, so callers always get an empty
            // string.
            return String.Empty;
        }
    }
}
