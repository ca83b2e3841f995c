/*
 * Starts UdpMessageService on a free loopback port with the loopback broadcast address and sends
 * one sale. The datagram is read back through the service's own MessageClient, and its JSON is
 * checked for the product fields and the Canceled flag.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Kiosk.Configuration;
using Newtonsoft.Json.Linq;
using UdpMessageService;
using Xunit;

namespace Kiosk.Tests
{
    public class UdpMessageTests
    {
        [Fact]
        public void ASaleIsBroadcastAsJsonOnTheConfiguredPort()
        {
            int port;
            // Binding to port 0 lets the system pick a free port. The probe is closed at once so
            // the service can take that port.
            using (var probe = new UdpClient(0))
            {
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            }
            // The loopback subnet's broadcast address stands for the store's subnet.
            var service = new UdpMessageService.UdpMessageService(new KioskConfiguration { UdpMessagePort = (uint)port, UdpMessageSubnetAddress = "127.255.255.255" });
            service.Start();
            try
            {
                service.SendMessage(new List<SaleData> { new SaleData { Products = { new ProductData { Count = 2, Name = "Water", Price = "$2.00" } } } });

                // The timeout makes a lost datagram fail the test instead of blocking Receive.
                service.MessageClient.Client.ReceiveTimeout = 5000;
                IPEndPoint from = null;
                JArray sales = JArray.Parse(Encoding.UTF8.GetString(service.MessageClient.Receive(ref from)));
                Assert.Equal("Water", (string)sales[0]["Products"][0]["Name"]);
                Assert.Equal(2, (int)sales[0]["Products"][0]["Count"]);
                // Canceled was never set on the sale, and it arrives as false.
                Assert.False((bool)sales[0]["Canceled"]);
            }
            finally
            {
                service.Stop();
            }
        }
    }
}
