// Stand-in for the Ingenico RBA SDK (RBA_SDK.dll), which can't be had here: called members only;
// it reports no pinpad attached: Connect throws, every parameter reads back empty and the pinpad
// handler is never called.
using System.IO;

namespace RBA_SDK
{
    public enum MESSAGE_ID
    {
        PDI_CARD_READ,
        PDI_GET_STATUS,
        PDI_GET_STATUS_VERBOSE,
        PDI_CANCEL,
        PDI_RESET,
        PDI_REBOOT,
        GPP_RETRIEVE_SENSITIVE,
        DS2_ENCRYPT
    }

    public enum PARAMETER_ID
    {
        PODI_RETURNED_DATA,
        PDI_TRACK_NUMBER_ZERO_IS_BOTH,
        PODI_STATUS,
        PODI_UNARY_SERIAL_NUMBER,
        PODI_KERNEL_RETURN_CODE,
        PODI_RESULT,
        PODI_MASKED_TRACK_1_DATA,
        PODI_MASKED_TRACK_2_DATA,
        PODI_PAN_ENCRYPTED_DATA1,
        PODI_CARD_INTERFACE_TYPE,
        GPP_SENSITIVE_INDEX,
        GPP_SENSITIVE_LOCATION,
        GPP_SENSITIVE_TYPE,
        DS2_ENCRYPT_DATA_ID,
        DS2_RESULT,
        DS2_ENCRYPTED_DATA
    }

    public delegate void PinpadHandler(MESSAGE_ID msgID);

    /// <summary>
    /// Timeouts in milliseconds.
    /// </summary>
    public struct SETTINGS_COMM_TIMEOUTS
    {
        public int ConnectTimeout;
        public int ReceiveTimeout;
        public int SendTimeout;
    }

    public struct SETTINGS_RS232
    {
        public string ComPort;
        public int BaudRate;
        public int DataBits;
        public int Parity;
        public int StopBits;
        public int FlowControl;
    }

    public class SETTINGS_COMMUNICATION
    {
        public int interface_id;
        public SETTINGS_RS232 rs232_config;
    }

    public static class RBA_API
    {
        /// <summary>
        /// Called with each message the pinpad answers: never, here.
        /// </summary>
        public static PinpadHandler pinpadHandler;

        public static void Initialize()
        {
        }

        public static void SetCommTimeouts(SETTINGS_COMM_TIMEOUTS timeouts)
        {
        }

        /// <summary>
        /// Throws: there is no pinpad to connect to.
        /// </summary>
        public static void Connect(SETTINGS_COMMUNICATION settings)
        {
            throw new IOException($"No pinpad answers on port {settings?.rs232_config.ComPort}");
        }

        public static void Disconnect()
        {
        }

        public static void SetParam(PARAMETER_ID parameter, string value)
        {
        }

        public static string GetParam(PARAMETER_ID parameter)
        {
            return string.Empty;
        }

        public static void ProcessMessage(MESSAGE_ID message)
        {
        }
    }
}
