// Stand-in for the outside WS-Discovery provider (HP.WsdDiscovery): probes for print devices from
// each IPv4 interface, reads the ProbeMatches that arrive in the window and asks each device for
// its model with a WS-Transfer Get. No package serves WS-Discovery, so the messages are written here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Caliburn.Micro;
using HP.AppData;
using HP.PrinterDiscovery;

namespace HP.WsdDiscovery
{
    public class WsdDiscoveryProvider : IDiscoveryProvider
    {
        private const string Envelope =
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
            "<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:wsa=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" " +
            "xmlns:wsd=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\" xmlns:wprt=\"http://schemas.microsoft.com/windows/2006/08/wdp/print\">" +
            "<soap:Header><wsa:To>{0}</wsa:To><wsa:Action>{1}</wsa:Action><wsa:MessageID>urn:uuid:{2}</wsa:MessageID>" +
            "<wsa:ReplyTo><wsa:Address>http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</wsa:Address></wsa:ReplyTo></soap:Header>" +
            "<soap:Body>{3}</soap:Body></soap:Envelope>";
        private static readonly IPEndPoint DiscoveryEndPoint = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 3702);

        /// <param name="eventAggregator">Taken as DiscoverPrinter passes it; this stand-in publishes nothing.</param>
        public WsdDiscoveryProvider(IEventAggregator eventAggregator)
        {
        }

        public async Task<List<IHpDevice>> Discover(TimeSpan window)
        {
            var localAddresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(u => u.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork);
            var matches = await Task.WhenAll(localAddresses.Select(a => Task.Run(() => Probe(a, window))));
            return matches.SelectMany(m => m)
                .GroupBy(m => m.Key)
                .Select(g => Describe(g.Key, g.First().Value))
                .Where(d => d != null)
                .ToList();
        }

        /// <summary>
        /// Sends one Probe from the given address and returns each ProbeMatch's endpoint address
        /// with its XAddrs.
        /// </summary>
        private static List<KeyValuePair<string, string>> Probe(IPAddress localAddress, TimeSpan window)
        {
            var matches = new List<KeyValuePair<string, string>>();
            using (var udp = new UdpClient(new IPEndPoint(localAddress, 0)))
            {
                udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, localAddress.GetAddressBytes());
                var probe = Encoding.UTF8.GetBytes(string.Format(Envelope, "urn:schemas-xmlsoap-org:ws:2005:04:discovery",
                    "http://schemas.xmlsoap.org/ws/2005/04/discovery/Probe", Guid.NewGuid(), "<wsd:Probe><wsd:Types>wprt:PrintDeviceType</wsd:Types></wsd:Probe>"));
                udp.Send(probe, probe.Length, DiscoveryEndPoint);
                var end = DateTime.UtcNow + window;
                for (var left = window; left > TimeSpan.Zero; left = end - DateTime.UtcNow)
                {
                    udp.Client.ReceiveTimeout = Math.Max(1, (int)left.TotalMilliseconds);
                    IPEndPoint sender = null;
                    XDocument reply;
                    try
                    {
                        reply = XDocument.Parse(Encoding.UTF8.GetString(udp.Receive(ref sender)));
                    }
                    catch (SocketException)
                    {
                        break;
                    }
                    catch (XmlException)
                    {
                        continue;
                    }
                    matches.AddRange(reply.Descendants().Where(e => e.Name.LocalName == "ProbeMatch")
                        .Select(m => new KeyValuePair<string, string>(Child(m, "Address"), Child(m, "XAddrs"))));
                }
            }
            return matches;
        }

        /// <summary>
        /// Builds the device from its first IPv4 transport address, with the model from a WS-Transfer
        /// Get, and the host name and IPv6 address that the IPv4 address resolves to.
        /// </summary>
        private static IHpDevice Describe(string endpointAddress, string transportAddresses)
        {
            IPAddress ip = null;
            var url = (transportAddresses ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault(x => IPAddress.TryParse(new Uri(x).Host, out ip) && ip.AddressFamily == AddressFamily.InterNetwork);
            if (url == null)
            {
                return null;
            }
            var device = new HpDevice
            {
                IpAddress = ip.ToString(),
                HardwareAddress = HpDevice.HardwareAddressFromUuid(endpointAddress)
            };
            try
            {
                using (var web = new WebClient())
                {
                    web.Headers[HttpRequestHeader.ContentType] = "application/soap+xml; charset=utf-8";
                    var metadata = web.UploadString(url, string.Format(Envelope, endpointAddress,
                        "http://schemas.xmlsoap.org/ws/2004/09/transfer/Get", Guid.NewGuid(), ""));
                    device.ModelName = Child(XDocument.Parse(metadata).Root, "ModelName");
                }
                var host = Dns.GetHostEntry(ip);
                device.HostName = host.HostName;
                device.IpV6Address = Dns.GetHostAddresses(host.HostName)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetworkV6)?.ToString();
            }
            catch (Exception ex) when (ex is WebException || ex is XmlException || ex is SocketException)
            {
                // What could not be had stays empty; the device is still reported.
            }
            return device;
        }

        private static string Child(XElement parent, string localName)
        {
            return parent.Descendants().FirstOrDefault(e => e.Name.LocalName == localName)?.Value.Trim();
        }
    }
}
