/*
 * Sends text, or objects serialized to JSON, as UTF-8 UDP datagrams to the subnet address and port
 * read from kiosk configuration at construction. Start must run first: it creates the client and
 * binds it. Before Start and after Stop, SendMessage does nothing. Send and serialization errors
 * are logged, never thrown to the caller.
 */
using Kiosk.Configuration;
using Newtonsoft.Json;
using NLog;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace UdpMessageService
{
    public interface iUdpMessageService
    {
        int UdpPort { get; }
        string UdpSubnetAddress { get; }
        UdpClient MessageClient { get; }
        void SendMessage(string message);
        void SendMessage(object obj);
        void Start();
        void Stop();
    }

    public class UdpMessageService : iUdpMessageService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private KioskConfiguration config;
        public int UdpPort { get; private set; }
        public string UdpSubnetAddress { get; private set; }
        public UdpClient MessageClient { get; private set; }

        public UdpMessageService(KioskConfiguration kioskConfig)
        {
            config = kioskConfig;
            // A port outside 0–65535 makes the IPEndPoint built in Start throw.
            UdpPort = (int)config.UdpMessagePort;
            UdpSubnetAddress = config.UdpMessageSubnetAddress;
        }

        public void Start()
        {
            MessageClient = new UdpClient();
            // The subnet address is a broadcast address, which a socket may send to only when
            // broadcasting is enabled.
            MessageClient.EnableBroadcast = true;
            // Binds on every local interface at UdpPort, the same port datagrams are sent to.
            MessageClient.Client.Bind(new IPEndPoint(IPAddress.Any, UdpPort));
        }

        public void Stop()
        {
            // Needs a prior Start, since MessageClient is null before it.
            MessageClient.Close();
            MessageClient.Dispose();
            // Nulling the client makes later SendMessage calls silently skip sending.
            MessageClient = null;
        }

        public void SendMessage(string message)
        {
            try
            {
                if (MessageClient != null)
                {
                    // With a blank address, every call logs a warning and drops the message.
                    if (!string.IsNullOrEmpty(UdpSubnetAddress))
                    {
                        Byte[] send = Encoding.UTF8.GetBytes(message);
                        // A message too large for one datagram makes Send throw, and the catch
                        // below logs it.
                        MessageClient.Send(send, send.Length, UdpSubnetAddress, UdpPort);
                    }
                    else
                        logger.Warn("UdpMessageService - Subnet Address blank, ignoring");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An exception was thrown while attmpeting to send sales messages out");
            }
        }

        /// <summary>
        /// A string argument binds to the string overload, so plain strings go out unquoted rather
        /// than as JSON.
        /// </summary>
        public void SendMessage(object obj)
        {
            try
            {
                // A null object serializes to the text null, which is still sent.
                var message = JsonConvert.SerializeObject(obj);
                SendMessage(message);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred");
            }
        }
    }
}
