// Stand-in network printers (devices that can't be had here), run by stubs/printer-network in its
// "printers" namespace. Each line of printers.txt is one printer; it answers mDNS for _ipp._tcp,
// WS-Discovery Probes and WS-Transfer Gets, as its last field says. Prints "ready" once it listens.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Makaretu.Dns;

namespace Printers
{
    class Printer
    {
        public string Model, HostName, IPv4, IPv6, HardwareAddress, Answers;

        // The UUID ends with the hardware address.
        public string Uuid { get { return "00000000-0000-1000-8000-" + HardwareAddress.Replace(":", ""); } }
    }

    class Program
    {
        const string Envelope =
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
            "<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:wsa=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" " +
            "xmlns:wsd=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\" xmlns:wsx=\"http://schemas.xmlsoap.org/ws/2004/09/mex\" " +
            "xmlns:wsdp=\"http://schemas.xmlsoap.org/ws/2006/02/devprof\" xmlns:wprt=\"http://schemas.microsoft.com/windows/2006/08/wdp/print\">" +
            "<soap:Header><wsa:To>http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</wsa:To><wsa:Action>{0}</wsa:Action>" +
            "<wsa:MessageID>urn:uuid:{1}</wsa:MessageID><wsa:RelatesTo>{2}</wsa:RelatesTo></soap:Header><soap:Body>{3}</soap:Body></soap:Envelope>";

        static void Main(string[] args)
        {
            var printers = File.ReadAllLines(args[0])
                .Where(line => line.Trim() != "" && !line.StartsWith("#"))
                .Select(line => line.Split('|'))
                .Select(f => new Printer { Model = f[0], HostName = f[1], IPv4 = f[2], IPv6 = f[3], HardwareAddress = f[4], Answers = f[5] })
                .ToList();

            var mdns = new MulticastService();
            var serviceDiscovery = new ServiceDiscovery(mdns);
            foreach (var printer in printers.Where(p => p.Answers.Contains("mdns")))
            {
                var shortName = printer.HostName.Split('.')[0];
                var profile = new ServiceProfile(shortName, "_ipp._tcp", 631, new[] { IPAddress.Parse(printer.IPv4), IPAddress.Parse(printer.IPv6) });
                profile.HostName = shortName + ".local";
                profile.Resources.OfType<SRVRecord>().ToList().ForEach(srv => srv.Target = profile.HostName);
                profile.Resources.OfType<AddressRecord>().ToList().ForEach(a => a.Name = profile.HostName);
                profile.AddProperty("ty", printer.Model);
                profile.AddProperty("UUID", printer.Uuid);
                serviceDiscovery.Advertise(profile);
            }
            mdns.Start();

            var wsdPrinters = printers.Where(p => p.Answers.Contains("wsd")).ToList();
            var listener = new HttpListener();
            wsdPrinters.Select(p => p.IPv4).Distinct().ToList().ForEach(ip => listener.Prefixes.Add("http://" + ip + ":5357/"));
            var udp = new UdpClient();
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, 3702));
            udp.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"));
            listener.Start();
            new Thread(() => AnswerGets(listener, wsdPrinters)) { IsBackground = true }.Start();
            new Thread(() => AnswerProbes(udp, wsdPrinters)) { IsBackground = true }.Start();

            Console.WriteLine("ready");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Each WSD printer answers every Probe with a ProbeMatch naming its UUID and metadata address.
        /// </summary>
        static void AnswerProbes(UdpClient udp, System.Collections.Generic.List<Printer> printers)
        {
            // Every WSD printer answers each Probe, whatever Types or Scopes it names, unlike
            // WS-Discovery, where a device answers only Probes whose Types and Scopes it matches.
            while (true)
            {
                IPEndPoint sender = null;
                var probe = XDocument.Parse(Encoding.UTF8.GetString(udp.Receive(ref sender)));
                var action = probe.Descendants().FirstOrDefault(e => e.Name.LocalName == "Action");
                if (action == null || !action.Value.EndsWith("/Probe"))
                {
                    continue;
                }
                var messageId = probe.Descendants().First(e => e.Name.LocalName == "MessageID").Value;
                foreach (var printer in printers)
                {
                    var match = string.Format(Envelope, "http://schemas.xmlsoap.org/ws/2005/04/discovery/ProbeMatches", Guid.NewGuid(), messageId,
                        "<wsd:ProbeMatches><wsd:ProbeMatch><wsa:EndpointReference><wsa:Address>urn:uuid:" + printer.Uuid + "</wsa:Address></wsa:EndpointReference>" +
                        "<wsd:Types>wprt:PrintDeviceType</wsd:Types><wsd:XAddrs>http://" + printer.IPv4 + ":5357/" + printer.Uuid + "</wsd:XAddrs>" +
                        "<wsd:MetadataVersion>1</wsd:MetadataVersion></wsd:ProbeMatch></wsd:ProbeMatches>");
                    var bytes = Encoding.UTF8.GetBytes(match);
                    udp.Send(bytes, bytes.Length, sender);
                }
            }
        }

        /// <summary>
        /// A WS-Transfer Get posted to a printer's address answers with its model in the metadata.
        /// </summary>
        static void AnswerGets(HttpListener listener, System.Collections.Generic.List<Printer> printers)
        {
            while (true)
            {
                var context = listener.GetContext();
                var request = new StreamReader(context.Request.InputStream).ReadToEnd();
                var printer = printers.FirstOrDefault(p => context.Request.Url.Host == p.IPv4 && context.Request.Url.AbsolutePath.Trim('/') == p.Uuid);
                if (printer == null || !request.Contains("/transfer/Get<"))
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }
                var messageId = XDocument.Parse(request).Descendants().First(e => e.Name.LocalName == "MessageID").Value;
                // The GetResponse holds only a ThisModel section with the model name, whereas a
                // Devices Profile device also returns its ThisDevice and Relationship metadata.
                var reply = Encoding.UTF8.GetBytes(string.Format(Envelope, "http://schemas.xmlsoap.org/ws/2004/09/transfer/GetResponse", Guid.NewGuid(), messageId,
                    "<wsx:Metadata><wsx:MetadataSection Dialect=\"http://schemas.xmlsoap.org/ws/2006/02/devprof/ThisModel\"><wsdp:ThisModel>" +
                    "<wsdp:ModelName>" + SecurityElement.Escape(printer.Model) + "</wsdp:ModelName></wsdp:ThisModel></wsx:MetadataSection></wsx:Metadata>"));
                context.Response.ContentType = "application/soap+xml; charset=utf-8";
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
        }
    }
}
