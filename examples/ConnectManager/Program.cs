// Example caller of NetworkConnectEngine: a console logger, the stand-in SDK and service control,
// then each job once. Run it from its own folder inside stubs/printer-network; its first argument
// is a |-separated list of models to keep ("" or none keeps every model). The engine's log goes to
// standard error, the results to standard output.
using System;
using IXVEVO.CommonTools.CSI;
using IXVEVO.ConnectManager.CSI;
using Stubs;

namespace ConnectManager
{
    class ConsoleLogger : ILogger
    {
        public void LogInfo(string message)
        {
            Console.Error.WriteLine("info: " + message);
        }

        public void LogInfo(string message, LogCat category)
        {
            Console.Error.WriteLine("info " + category + ": " + message);
        }

        public void LogError(string message, LogCat category)
        {
            Console.Error.WriteLine("error " + category + ": " + message);
        }

        public void LogVerbose(string message, LogCat category, LogVerb verbosity)
        {
            Console.Error.WriteLine("verbose " + category + ": " + message);
        }
    }

    class Program
    {
        static int Main(string[] args)
        {
            // The SDK is kept in a local as well as handed to the engine, so that its Devices list
            // can be set once discovery has produced it.
            var sdk = new SdiSdk();
            var engine = new NetworkConnectEngine(new ConsoleLogger(), sdk, new ServiceManipulator());
            // The cast assumes that StatusEvent carries StatusEventData, and
            // NetworkDeviceDiscoveryComplete below carries CompletionEventData; any other argument
            // type throws InvalidCastException inside the handler.
            engine.StatusEvent += (sender, e) => Console.WriteLine("StatusEvent: " + ((StatusEventData)e).CurrentStep + "%");
            engine.NetworkDeviceDiscoveryComplete += (sender, e) => Console.WriteLine("NetworkDeviceDiscoveryComplete: " + ((CompletionEventData)e).Status);

            // Startup has to come first: the SdiSdk here returns Failure from SetLoggingLevel, and
            // leaves the level unchanged, until Startup has run.
            Console.WriteLine("SDK startup: " + engine.SdiSdkStartup(true));
            Console.WriteLine("Logging level: " + engine.SdiSdkSetLoggingLevel(SdiSdkLoggingLevel.Verbose));
            Console.WriteLine("Firewall enabled: " + engine.IsFireWallEnabled + ", IPv4 available: " + engine.IsIPv4Available + ", IPv6 available: " + engine.IsIPv6Available);

            // Only the first argument is read, and any further ones are ignored.
            var models = args.Length > 0 ? args[0] : "";
            Console.WriteLine("Discovery: " + engine.StartDeviceDiscovery(models, "", DeviceDiscoveryType.All));
            Console.WriteLine("Done: " + engine.IsDeviceDiscoveryDone + ", " + engine.DeviceDiscoveryPercentComplete + "%");
            var devices = engine.GetDiscoveredDevices();
            // Each device's Index is set to its position in the list, so that per-device calls
            // line up with sdk.Devices below; the third device, for example, gets Index 2, and
            // SdiSdk answers its calls from Devices[2].
            for (var i = 0; i < devices.Count; i++)
            {
                devices[i].Index = i;
                Console.WriteLine("Device " + i + ": " + devices[i].ModelName + ", " + devices[i].IPv4Address + ", " + devices[i].IPv6Addresses + ", " + devices[i].HostName + ", " + devices[i].HardwareAddress);
            }
            // The SDK answers per-device calls by the index into this list.
            sdk.Devices = devices;
            // Every later step needs a device, so an empty discovery ends the run with exit code
            // 1; a full run returns 0.
            if (devices.Count == 0)
            {
                return 1;
            }
            // Only the first discovered device is checked and used below.
            var device = devices[0];

            Console.WriteLine("Valid IPv4 address " + device.IPv4Address + ": " + engine.IsValidIPAddress(device.IPv4Address) + ", " + device.IPv4Address + ".0: " + engine.IsValidIPAddress(device.IPv4Address + ".0"));
            Console.WriteLine("Valid IPv6 address " + device.IPv6Addresses + ": " + engine.IsValidIPv6Address(device.IPv6Addresses) + ", " + device.IPv6Addresses + ":::: " + engine.IsValidIPv6Address(device.IPv6Addresses + ":::"));
            Console.WriteLine("Valid host name " + device.HostName + ": " + engine.IsValidIPHostname(device.HostName) + ", " + device.HostName + "?: " + engine.IsValidIPHostname(device.HostName + "?"));
            // Appending a digit leaves a last group of three hex digits, as in aa:bb:cc:dd:ee:ff0,
            // which fails the SdiSdk pattern of six two-digit groups.
            Console.WriteLine("Valid MAC address " + device.HardwareAddress + ": " + engine.IsValidMACAddress(device.HardwareAddress) + ", " + device.HardwareAddress + "0: " + engine.IsValidMACAddress(device.HardwareAddress + "0"));
            Console.WriteLine("IPv4 address of " + device.IPv6Addresses + ": " + engine.GetIPV4FromIPv6(device.IPv6Addresses));

            // The operands are evaluated left to right, so numIPv6Addresses and IPv6Addresses are
            // read after GetIPv6Addresses has run and show whatever it stored on the device.
            Console.WriteLine("IPv6 addresses: " + engine.GetIPv6Addresses(device) + ", " + device.numIPv6Addresses + ": " + device.IPv6Addresses);
            Console.WriteLine("Domain name: " + engine.RetrieveDomainNameFromDiscoveredDevice(device).DomainName);

            // CurrentPrinterPort is read after BuildIPPrintPath in the same expression, so it
            // shows the port that call left behind.
            Console.WriteLine("IP print path: " + engine.BuildIPPrintPath(device) + ", port " + engine.CurrentPrinterPort.PortName + " to " + engine.CurrentPrinterPort.HostNameOrIPAddress);

            // The result can be null, so it is checked before any of its fields are read.
            var found = engine.SearchForMatchingDevice(2, device, models, null);
            Console.WriteLine("Search for " + device.HardwareAddress + ": " + (found == null ? "not found" : found.ModelName + " at " + found.IPv4Address));

            Console.WriteLine("SDK shutdown: " + engine.SdiSdkShutdown(true));
            return 0;
        }
    }
}
