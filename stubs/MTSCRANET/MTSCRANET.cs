// Stand-in for the MagTek MTSCRA .NET SDK (MTSCRANET.dll, with its MTLIB types), which can't be
// had here: called members only; it reports no reader attached: requestDeviceList answers at once
// with an empty list, and no device ever connects or sends data.
using MTLIB;
using System.Collections.Generic;

namespace MTLIB
{
    public enum MTConnectionType
    {
        USB
    }

    public enum MTConnectionState
    {
        Disconnected,
        Connected
    }

    public class MTDeviceInformation
    {
        private MTDeviceInformation()
        {
        }
    }

    public interface IMTCardData
    {
        string getData();
        string getTrack1();
        string getTrack1Masked();
        string getTrack2();
        string getTrack2Masked();
        string getTrack3();
        string getTrack3Masked();
        string getKSN();
    }
}

namespace MTSCRANET
{
    public delegate void DeviceConnectionStateHandler(object sender, MTConnectionState state);

    public delegate void DeviceListHandler(object sender, MTConnectionType connectionType, List<MTDeviceInformation> deviceList);

    public delegate void DataReceivedHandler(object sender, IMTCardData cardData);

    public class MTSCRA
    {
        public event DeviceConnectionStateHandler OnDeviceConnectionStateChanged;
        public event DeviceListHandler OnDeviceList;
        public event DataReceivedHandler OnDataReceived;

        public MTSCRA()
        {
        }

        public void setConnectionType(MTConnectionType connectionType)
        {
        }

        /// <summary>
        /// Raises OnDeviceList before it returns, with an empty list.
        /// </summary>
        public void requestDeviceList(MTConnectionType connectionType)
        {
            OnDeviceList?.Invoke(this, connectionType, new List<MTDeviceInformation>());
        }

        /// <summary>
        /// There is no device to open: nothing connects.
        /// </summary>
        public void openDevice()
        {
        }

        public void closeDevice()
        {
        }

        public bool isDeviceConnected()
        {
            return false;
        }

        public string getDeviceSerial()
        {
            return string.Empty;
        }
    }
}
