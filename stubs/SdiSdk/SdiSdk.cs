// Stand-in for the native printer SDK (ISdiSdk) that NetworkConnectEngine's caller hands it, which
// can't be had here. It keeps its started state and logging level, answers the checks from this
// machine's interfaces and by parsing, and the per-device calls from the device list that its
// caller hands it (index = position in that list).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using DiscoverPrinter;
using IXVEVO.CommonTools.CSI;
using Microsoft.Win32;

namespace Stubs
{
    public class SdiSdk : ISdiSdk
    {
        // The Standard TCP/IP printer ports, as DiscoverPrinter's Installed list reads them.
        private const string PortsKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports\";
        private bool _started;

        public SdiSdkLoggingLevel LoggingLevel { get; private set; }

        public IList<Installer_NetworkPrinter> Devices { get; set; } = new List<Installer_NetworkPrinter>();

        public SdiSdkReturnCode Startup(bool openFwApplicationException)
        {
            _started = true;
            return SdiSdkReturnCode.Success;
        }

        public SdiSdkReturnCode Shutdown(bool closeFwApplicationException)
        {
            var wasStarted = _started;
            _started = false;
            return Result(wasStarted);
        }

        public SdiSdkReturnCode SetLoggingLevel(SdiSdkLoggingLevel loggingLevel)
        {
            if (_started)
            {
                LoggingLevel = loggingLevel;
            }
            return Result(_started);
        }

        /// <summary>
        /// Enabled while netfilter tables are loaded.
        /// </summary>
        public SdiSdkReturnCode FirewallIsEnabled()
        {
            return Result(new[] { "/proc/net/ip_tables_names", "/proc/net/ip6_tables_names" }.Any(f => File.Exists(f) && File.ReadAllText(f).Trim() != ""));
        }

        public SdiSdkReturnCode IsIPAvailable()
        {
            return Result(LocalAddresses().Any(a => a.AddressFamily == AddressFamily.InterNetwork));
        }

        public SdiSdkReturnCode IsIPv6Available()
        {
            return Result(LocalAddresses().Any(a => a.AddressFamily == AddressFamily.InterNetworkV6));
        }

        public SdiSdkReturnCode IsValidIPAddress(string ipAddress)
        {
            IPAddress ip;
            return Result(IPAddress.TryParse(ipAddress ?? "", out ip) && ip.AddressFamily == AddressFamily.InterNetwork && ipAddress.Split('.').Length == 4);
        }

        public SdiSdkReturnCode IsValidIPv6Address(string ipv6Address)
        {
            IPAddress ip;
            return Result(IPAddress.TryParse(ipv6Address ?? "", out ip) && ip.AddressFamily == AddressFamily.InterNetworkV6);
        }

        public SdiSdkReturnCode IsValidIPHostname(string hostname)
        {
            return Result(System.Uri.CheckHostName(hostname) == System.UriHostNameType.Dns);
        }

        public SdiSdkReturnCode IsValidMACAddress(string macAddress)
        {
            return Result(Regex.IsMatch(macAddress ?? "", "^[0-9A-Fa-f]{2}([:-])[0-9A-Fa-f]{2}(\\1[0-9A-Fa-f]{2}){4}$"));
        }

        public SdiSdkReturnCode GetIPAddress(int index, StringBuilder ipAddress, uint bufferSize, out uint charsCopied)
        {
            return Copy(Devices[index].IPv4Address, ipAddress, bufferSize, out charsCopied);
        }

        public SdiSdkReturnCode GetHostName(int index, StringBuilder hostName, uint bufferSize, out uint charsCopied)
        {
            return Copy(Devices[index].HostName, hostName, bufferSize, out charsCopied);
        }

        /// <summary>
        /// The IPv6 addresses that the device's host name resolves to, comma-separated.
        /// </summary>
        public SdiSdkReturnCode GetIPv6Addresses(int index, StringBuilder ipv6Addresses, uint bufferSize, out uint numAddresses, out uint deviceIndex)
        {
            var addresses = Dns.GetHostAddresses(Devices[index].HostName).Where(a => a.AddressFamily == AddressFamily.InterNetworkV6).ToList();
            numAddresses = (uint)addresses.Count;
            deviceIndex = (uint)index;
            uint charsCopied;
            return Copy(string.Join(",", addresses), ipv6Addresses, bufferSize, out charsCopied);
        }

        /// <summary>
        /// The domain part of the name that the device's IPv4 address resolves to.
        /// </summary>
        public SdiSdkReturnCode GetIPv4DomainName(int index, StringBuilder domainName, uint bufferSize, out uint charsNeeded)
        {
            var name = Dns.GetHostEntry(IPAddress.Parse(Devices[index].IPv4Address)).HostName;
            var dot = name.IndexOf('.');
            return Copy(dot < 0 ? "" : name.Substring(dot + 1), domainName, bufferSize, out charsNeeded);
        }

        public SdiSdkReturnCode RecommendPortName(int index, StringBuilder portName, uint bufferSize, out uint charsCopied)
        {
            return Copy("IP_" + Devices[index].IPv4Address, portName, bufferSize, out charsCopied);
        }

        /// <summary>
        /// Writes the device's Standard TCP/IP port.
        /// </summary>
        public SdiSdkReturnCode BuildIPPrintPath(int index, string portName)
        {
            Registry.SetValue(PortsKey + portName, "IPAddress", Devices[index].IPv4Address ?? "");
            Registry.SetValue(PortsKey + portName, "HostName", Devices[index].HostName ?? "");
            return SdiSdkReturnCode.Success;
        }

        /// <summary>
        /// Fills the caller's buffer when it is there and large enough; the length is given back either way.
        /// </summary>
        private static SdiSdkReturnCode Copy(string value, StringBuilder buffer, uint bufferSize, out uint length)
        {
            value = value ?? "";
            length = (uint)value.Length;
            if (buffer == null || bufferSize < length)
            {
                return SdiSdkReturnCode.NotEnoughCharSpace;
            }
            buffer.Clear().Append(value);
            return SdiSdkReturnCode.Success;
        }

        private static SdiSdkReturnCode Result(bool success)
        {
            return success ? SdiSdkReturnCode.Success : SdiSdkReturnCode.Failure;
        }

        private static IEnumerable<IPAddress> LocalAddresses()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(u => u.Address);
        }
    }
}
