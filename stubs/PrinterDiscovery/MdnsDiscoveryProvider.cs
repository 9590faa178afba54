// Stand-in for the outside mDNS discovery provider (HP.MdnsDiscovery): browses _ipp._tcp.local with
// Makaretu's MulticastService and builds a device from each instance's PTR, SRV, TXT and address
// records.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Caliburn.Micro;
using HP.AppData;
using HP.PrinterDiscovery;
using Makaretu.Dns;

namespace HP.MdnsDiscovery
{
    public class MdnsDiscoveryProvider : IDiscoveryProvider
    {
        private static readonly DomainName ServiceType = new DomainName("_ipp._tcp.local");
        private static readonly TimeSpan QueryInterval = TimeSpan.FromSeconds(1);
        private readonly Func<IEnumerable<NetworkInterface>, IEnumerable<NetworkInterface>> _nicFilter;

        /// <param name="nicFilter">Picks the interfaces to browse on; null browses on every one.</param>
        public MdnsDiscoveryProvider(IEventAggregator eventAggregator, Func<IEnumerable<NetworkInterface>, IEnumerable<NetworkInterface>> nicFilter)
        {
            _nicFilter = nicFilter;
        }

        public async Task<List<IHpDevice>> Discover(TimeSpan window)
        {
            var records = new List<ResourceRecord>();
            using (var mdns = new MulticastService(_nicFilter))
            {
                mdns.AnswerReceived += (sender, e) =>
                {
                    lock (records)
                    {
                        records.AddRange(e.Message.Answers.Concat(e.Message.AdditionalRecords));
                    }
                };
                mdns.Start();
                // The query is sent again through the window, since the first one can leave before
                // an interface is ready.
                var end = DateTime.UtcNow + window;
                for (var left = window; left > TimeSpan.Zero; left = end - DateTime.UtcNow)
                {
                    mdns.SendQuery(ServiceType, DnsClass.IN, DnsType.PTR);
                    await Task.Delay(left < QueryInterval ? left : QueryInterval);
                }
                mdns.Stop();
            }
            lock (records)
            {
                return records.OfType<PTRRecord>()
                    .Where(ptr => ptr.Name.Equals(ServiceType))
                    .Select(ptr => ptr.DomainName)
                    .Distinct()
                    .Select(instance => BuildDevice(instance, records))
                    .ToList();
            }
        }

        private static IHpDevice BuildDevice(DomainName instance, List<ResourceRecord> records)
        {
            var host = records.OfType<SRVRecord>().FirstOrDefault(srv => srv.Name.Equals(instance))?.Target;
            var text = records.OfType<TXTRecord>().Where(txt => txt.Name.Equals(instance)).SelectMany(txt => txt.Strings).ToList();
            var addresses = records.OfType<AddressRecord>().Where(a => a.Name.Equals(host)).Select(a => a.Address).ToList();
            Func<string, string> textValue = key => text
                .Where(s => s.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                .Select(s => s.Substring(key.Length + 1))
                .FirstOrDefault();
            return new HpDevice
            {
                ModelName = textValue("ty"),
                HostName = host == null ? null : Regex.Replace(host.ToString(), @"\.local$", "", RegexOptions.IgnoreCase),
                IpAddress = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString(),
                IpV6Address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetworkV6 && !a.IsIPv6LinkLocal)?.ToString(),
                HardwareAddress = HpDevice.HardwareAddressFromUuid(textValue("UUID"))
            };
        }
    }
}
