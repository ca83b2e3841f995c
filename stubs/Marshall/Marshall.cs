// Stand-in for the Nayax Marshall VMC SDK (namespace com.bitmick.marshall), which can't be had
// here: called members only; it reports no VPOS terminal attached: configure throws, and no
// callback is ever called.
using com.bitmick.marshall.models;
using System.IO;

namespace com.bitmick.marshall.models
{
    public class vmc_configuration
    {
        public string port_vpos;
        public int port_vpos_baud;
        public string model;
        public string serial;
        public string sw_ver;
        public bool multi_session_support;
        public bool price_not_final_support;
        public bool reader_always_on;
        public bool always_idle;
        public int vend_denied_policy;
        public bool mag_card_approved_by_vmc_support;
        public bool mifare_approved_by_vmc_support;
        public bool debug;
        public int dump_packets_level;
    }
}

namespace com.bitmick.marshall.protocol
{
    public class lowlevel_serial
    {
        public lowlevel_serial()
        {
        }
    }

    public class vmc_framework
    {
        private static readonly vmc_framework instance = new vmc_framework();

        public vmc_link link = new vmc_link();
        public vmc_vend_t vend = new vmc_vend_t();
        public vmc_socket_t socket = new vmc_socket_t();
        public vmc_general_t general = new vmc_general_t();

        private vmc_framework()
        {
        }

        public static vmc_framework getInstance()
        {
            return instance;
        }

        /// <summary>
        /// Throws: there is no terminal on the configured port.
        /// </summary>
        public void configure(vmc_configuration config)
        {
            throw new IOException($"No Nayax VPOS terminal answers on port {config?.port_vpos}");
        }

        public void start()
        {
        }

        public void stop()
        {
        }
    }

    public class vmc_link
    {
        public interface vmc_link_events_t
        {
            void onCommError();
            void onReady(vpos_config_t config);
        }

        public class vpos_config_t
        {
            public byte[] vpos_serial;
        }

        public vmc_link_events_t events;

        public void set_lowlevel(lowlevel_serial lowlevel)
        {
        }
    }

    public class vmc_vend_t
    {
        public abstract class vend_callbacks_t
        {
            public abstract void onReady(vend_session_t session);
            public abstract void onSessionBegin(int funds_avail);
            public abstract void onSettlement(bool success);
            public abstract bool onVendApproved(vend_session_t session);
            public abstract void onVendDenied(vend_session_t session);
            public abstract void onTransactionInfo(vend_session_data_t data);
        }

        public class vend_session_t
        {
            public vend_session_t(int beneficiary, int item_number, int nominal_price, int price)
            {
            }
        }

        public class vend_session_data_t
        {
            public string prop_card_uid;
        }

        public void register_callbacks(vend_callbacks_t callbacks)
        {
        }

        public void vend_request(vend_session_t session)
        {
        }

        public void session_start(int type)
        {
        }

        public void session_cancel()
        {
        }
    }

    public class vmc_socket_t
    {
        public abstract class socket_callbacks_t
        {
            public abstract void onFTPDone(bool success);
            public abstract void onReady();
            public abstract bool onReceive(byte[] buffer, int size);
            public abstract void onSocketClosed();
            public abstract void onSocketError();
            public abstract void onSocketOpened();
            public abstract void onTimerTick(long ms);
            public abstract void onTransmitDone(bool success);
        }

        public void register_callbacks(socket_callbacks_t callbacks)
        {
        }

        /// <summary>
        /// No socket can be opened: returns -1.
        /// </summary>
        public short open_socket(int type, string address, int port)
        {
            return -1;
        }

        public void transmit(byte[] data, int offset, int length)
        {
        }

        public void close_socket()
        {
        }
    }

    public class vmc_general_t
    {
        public interface GeneralEvents
        {
            void onDCSParamChange(int dcs_param, byte[] data);
            void onTimeUpdate(byte year, byte month, byte day, byte hours, byte minutes, byte seconds);
            void onTransferData(byte[] data);
        }

        public void register_callbacks(GeneralEvents callbacks)
        {
        }
    }
}
