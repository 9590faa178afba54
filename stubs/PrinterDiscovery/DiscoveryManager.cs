// Stand-in for the outside discovery library's manager (HP.PrinterDiscovery): runs every provider
// for one listen window, merges what they found and answers the lists and searches that
// DiscoverPrinter asks for.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Caliburn.Micro;
using HP.AppData;
using Microsoft.Win32;

namespace HP.PrinterDiscovery
{
    public interface IDiscoveryProvider
    {
        /// <summary>
        /// Listens for the given window and returns the devices found in it.
        /// </summary>
        Task<List<IHpDevice>> Discover(TimeSpan window);
    }

    public class DiscoveryManager
    {
        // Where Windows keeps its Standard TCP/IP printer ports, one subkey a port.
        private const string PortsKey = @"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports";
        private static readonly TimeSpan ListenWindow = TimeSpan.FromSeconds(3);
        private readonly List<IDiscoveryProvider> _providers;

        public DiscoveryManager(IEnumerable<IDiscoveryProvider> providers, IEventAggregator eventAggregator)
        {
            _providers = providers.ToList();
        }

        public List<IHpDevice> AllNetworkPrinterList { get; private set; }

        /// <summary>
        /// Printers whose IPv4 address lies in the subnet of one of this machine's up Ethernet links.
        /// </summary>
        public List<IHpDevice> NetworkPrinterList
        {
            get
            {
                var wired = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork)
                    .ToList();
                return AllNetworkPrinterList.Where(d => wired.Any(u => InSubnet(d.IpAddress, u.Address, u.IPv4Mask))).ToList();
            }
        }

        /// <summary>
        /// Printers that a Standard TCP/IP port on this machine points at, by IPv4 address or host name.
        /// </summary>
        public List<IHpDevice> InstalledPrinterList
        {
            get
            {
                var targets = new List<string>();
                using (var ports = Registry.LocalMachine.OpenSubKey(PortsKey))
                {
                    foreach (var name in ports?.GetSubKeyNames() ?? new string[0])
                    {
                        using (var port = ports.OpenSubKey(name))
                        {
                            targets.Add(port.GetValue("IPAddress") as string);
                            targets.Add(port.GetValue("HostName") as string);
                        }
                    }
                }
                return AllNetworkPrinterList.Where(d => targets.Any(t => SameIpAddress(d.IpAddress, t) || SameHostName(d.HostName, t))).ToList();
            }
        }

        public void Initialize()
        {
            AllNetworkPrinterList = new List<IHpDevice>();
        }

        /// <summary>
        /// Runs all providers at once; a device that several of them found is kept once, with the data
        /// of the first provider and the gaps filled from the others.
        /// </summary>
        public async Task StartDiscovery()
        {
            var found = await Task.WhenAll(_providers.Select(p => p.Discover(ListenWindow)));
            var merged = new List<IHpDevice>();
            foreach (var device in found.SelectMany(devices => devices))
            {
                var known = merged.FirstOrDefault(m => SameIpAddress(m.IpAddress, device.IpAddress) || SameIpAddress(m.IpV6Address, device.IpV6Address));
                if (known == null)
                {
                    merged.Add(device);
                    continue;
                }
                known.ModelName = known.ModelName ?? device.ModelName;
                known.HostName = known.HostName ?? device.HostName;
                known.IpAddress = known.IpAddress ?? device.IpAddress;
                known.IpV6Address = known.IpV6Address ?? device.IpV6Address;
                known.HardwareAddress = known.HardwareAddress ?? device.HardwareAddress;
            }
            AllNetworkPrinterList = merged;
        }

        public List<IHpDevice> MatchingIpV4Address(string address)
        {
            return AllNetworkPrinterList.Where(d => SameIpAddress(d.IpAddress, address)).ToList();
        }

        public List<IHpDevice> MatchingIpV6Address(string address)
        {
            return AllNetworkPrinterList.Where(d => SameIpAddress(d.IpV6Address, address)).ToList();
        }

        public List<IHpDevice> MatchingHardwareID(string hardwareId)
        {
            return AllNetworkPrinterList.Where(d => d.HardwareAddress != null && PlainHardwareId(d.HardwareAddress) == PlainHardwareId(hardwareId)).ToList();
        }

        public List<IHpDevice> MatchingHostName(string hostName)
        {
            return AllNetworkPrinterList.Where(d => SameHostName(d.HostName, hostName)).ToList();
        }

        private static bool SameIpAddress(string a, string b)
        {
            IPAddress first, second;
            return IPAddress.TryParse(a ?? "", out first) && IPAddress.TryParse(b ?? "", out second) && first.Equals(second);
        }

        /// <summary>
        /// Equal ignoring case, where either side may be the full name or only its first label.
        /// </summary>
        private static bool SameHostName(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
            {
                return false;
            }
            Func<string, string> shortName = name => name.Split('.')[0];
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase)
                || string.Equals(shortName(a), b, StringComparison.OrdinalIgnoreCase)
                || string.Equals(a, shortName(b), StringComparison.OrdinalIgnoreCase);
        }

        private static string PlainHardwareId(string hardwareId)
        {
            return (hardwareId ?? "").Replace(":", "").Replace("-", "").ToLowerInvariant();
        }

        private static bool InSubnet(string address, IPAddress local, IPAddress mask)
        {
            IPAddress ip;
            if (mask == null || !IPAddress.TryParse(address ?? "", out ip) || ip.AddressFamily != AddressFamily.InterNetwork)
            {
                return false;
            }
            byte[] a = ip.GetAddressBytes(), l = local.GetAddressBytes(), m = mask.GetAddressBytes();
            return Enumerable.Range(0, 4).All(i => (a[i] & m[i]) == (l[i] & m[i]));
        }
    }
}
