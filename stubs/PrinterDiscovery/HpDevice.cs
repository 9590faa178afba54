// Stand-in for the outside discovery library's device type (HP.AppData): the fields that
// DiscoverPrinter reads from a discovered printer.
using System;
using System.Linq;

namespace HP.AppData
{
    public interface IHpDevice
    {
        string ModelName { get; set; }
        string HostName { get; set; }
        string IpAddress { get; set; }
        string IpV6Address { get; set; }
        string HardwareAddress { get; set; }
    }

    public class HpDevice : IHpDevice
    {
        public string ModelName { get; set; }
        public string HostName { get; set; }
        public string IpAddress { get; set; }
        public string IpV6Address { get; set; }
        public string HardwareAddress { get; set; }

        /// <summary>
        /// A device UUID ends with its hardware address: its last 12 hex digits, written aa:bb:cc:dd:ee:ff.
        /// </summary>
        public static string HardwareAddressFromUuid(string uuid)
        {
            var hex = new string((uuid ?? "").Where(Uri.IsHexDigit).ToArray()).ToLowerInvariant();
            if (hex.Length < 12)
            {
                return null;
            }
            hex = hex.Substring(hex.Length - 12);
            return string.Join(":", Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2)));
        }
    }
}
