using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DiscoverPrinter;
using IXVEVO.CommonTools.CSI;
using IXVEVO.ConnectManager.CSI;
using Microsoft.Win32;
using Stubs;
using Xunit;

namespace Tests
{
    public class NetworkConnectEngineTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so each test gets its own SDK
        /// object and its own printer rows.
        /// </summary>
        private readonly SdiSdk _sdk = new SdiSdk();
        private readonly string[][] _printers = Programs.Printers();

        class SilentLogger : ILogger
        {
            public void LogInfo(string message) { }
            public void LogInfo(string message, LogCat category) { }
            public void LogError(string message, LogCat category) { }
            public void LogVerbose(string message, LogCat category, LogVerb verbosity) { }
        }

        /// <summary>
        /// Reports that the service could not be started, so code that needs the print spooler must
        /// fail.
        /// </summary>
        class StoppedSpooler : IServiceManipulator
        {
            public bool MakeSureServiceIsRunning(string serviceName, int timeoutSeconds, int retries)
            {
                return false;
            }
        }

        public NetworkConnectEngineTests()
        {
            // The engine starts DiscoverPrinter\DiscoverPrinter.exe from the current directory.
            Directory.SetCurrentDirectory(Programs.Folder);
        }

        private NetworkConnectEngine Engine(IServiceManipulator serviceManipulator = null)
        {
            // With no manipulator given, the stub from Stubs is used, which reports every service
            // as running.
            return new NetworkConnectEngine(new SilentLogger(), _sdk, serviceManipulator ?? new ServiceManipulator());
        }

        /// <summary>
        /// Discovers every printer, as the caller does, and hands the devices to the SDK by index.
        /// </summary>
        private Installer_NetworkPrinter Discover(NetworkConnectEngine engine, string[] printer)
        {
            Assert.Equal(ReturnStatusType.Successful, engine.StartDeviceDiscovery("", "", DeviceDiscoveryType.All));
            var devices = engine.GetDiscoveredDevices();
            // Each device's Index becomes its position in the list, so the third device gets 2,
            // and the SDK can find it by that number in Devices.
            devices.ForEach(d => d.Index = devices.IndexOf(d));
            _sdk.Devices = devices;
            // Single requires the model to be found exactly once.
            return devices.Single(d => d.ModelName == printer[0]);
        }

        [Fact]
        public void SdkStartupLoggingLevelAndShutdown()
        {
            var engine = Engine();
            // Setting the logging level fails before startup and succeeds after it, so the order
            // of these calls matters.
            Assert.Equal(ReturnStatusType.Failed, engine.SdiSdkSetLoggingLevel(SdiSdkLoggingLevel.Verbose));
            Assert.Equal(ReturnStatusType.Successful, engine.SdiSdkStartup(true));
            Assert.Equal(ReturnStatusType.Successful, engine.SdiSdkSetLoggingLevel(SdiSdkLoggingLevel.Verbose));
            Assert.Equal(ReturnStatusType.Successful, engine.SdiSdkShutdown(true));
        }

        [Fact]
        public void Discovery_KeepsTheNamedModels_OrEveryModelWhenNoneIsNamed()
        {
            var engine = Engine();
            var completions = 0;
            engine.NetworkDeviceDiscoveryComplete += (sender, e) => completions++;

            // The first argument names the model to keep, so only printers[1] should remain.
            Assert.Equal(ReturnStatusType.Successful, engine.StartDeviceDiscovery(_printers[1][0], "", DeviceDiscoveryType.All));
            Assert.True(engine.IsDeviceDiscoveryDone);
            Assert.Equal(100, engine.DeviceDiscoveryPercentComplete);
            // The completion event has fired exactly once by the time StartDeviceDiscovery
            // returns.
            Assert.Equal(1, completions);
            Assert.Equal(new[] { _printers[1][0] }, engine.GetDiscoveredDevices().Select(d => d.ModelName));

            // An empty model name keeps every discovered printer.
            engine.StartDeviceDiscovery("", "", DeviceDiscoveryType.All);
            Assert.Equal(_printers.Select(p => p[0]).OrderBy(m => m), engine.GetDiscoveredDevices().Select(d => d.ModelName).OrderBy(m => m));
        }

        [Fact]
        public void Discovery_ReadsTheHelpersPath_ThoughTheHelperWritesMoreToStandardErrorThanAPipeHolds()
        {
            // A helper of its own folder that writes its diagnostics first, then the path of a results file.
            var folder = Path.Combine(Path.GetTempPath(), "noisy-helper");
            // The results file holds a single printer with only its model name.
            var results = Path.Combine(folder, "printers.json");
            var helper = Path.Combine(folder, "DiscoverPrinter", "DiscoverPrinter.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(helper));
            File.WriteAllText(results, "[{\"ModelName\":\"" + _printers[0][0] + "\"}]");
            // The script writes 200000 bytes to standard error before printing the path. If that
            // output is redirected but never read, the script blocks on the full pipe and never
            // exits.
            File.WriteAllText(helper, "#!/bin/sh\nhead -c 200000 /dev/zero >&2\nprintf %s " + results + "\nexit 1\n");
            // chmod makes the script executable, so it can be started in place of the helper
            // program.
            Process.Start("chmod", "+x " + helper).WaitForExit();
            try
            {
                // From this folder, the engine's relative path to the helper resolves to the
                // script.
                Directory.SetCurrentDirectory(folder);
                var engine = Engine();
                // Discovery runs on a task, so a hang is caught by the 30 second wait instead of
                // stalling the test run.
                var discovery = Task.Run(() => engine.StartDeviceDiscovery("", "", DeviceDiscoveryType.All));
                Assert.True(discovery.Wait(TimeSpan.FromSeconds(30)), "the helper's standard error is never read");
                Assert.Equal(ReturnStatusType.Successful, discovery.Result);
                Assert.Equal(_printers[0][0], engine.GetDiscoveredDevices().Single().ModelName);
            }
            finally
            {
                // The working directory is set back before the folder is deleted, so the folder is
                // not in use when it is removed.
                Directory.SetCurrentDirectory(Programs.Folder);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void SearchForMatchingDevice_FindsAPrinterByHardwareAddress_AndNothingForAnUnknownOne()
        {
            var engine = Engine();
            var printer = _printers[2];
            // The hardware address is upper-cased, so this expects a match regardless of letter
            // case.
            var found = engine.SearchForMatchingDevice(1, new Installer_NetworkPrinter { HardwareAddress = printer[4].ToUpperInvariant() }, "", null);
            Assert.Equal(printer[2], found.IPv4Address);
            Assert.Null(engine.SearchForMatchingDevice(1, new Installer_NetworkPrinter { HardwareAddress = "02:77:00:00:00:99" }, "", null));
        }

        [Fact]
        public void ValidatesAddressesAndNames()
        {
            var engine = Engine();
            var printer = _printers[0];
            Assert.True(engine.IsValidIPAddress(printer[2]) && engine.IsValidIPv6Address(printer[3]) && engine.IsValidIPHostname(printer[1]) && engine.IsValidMACAddress(printer[4]));
            // Each check is given a value of another kind: the IPv6 address as IPv4, the IPv4
            // address as IPv6 and as a hardware address, and a host name with "?" added.
            Assert.False(engine.IsValidIPAddress(printer[3]) || engine.IsValidIPv6Address(printer[2]) || engine.IsValidIPHostname(printer[1] + "?") || engine.IsValidMACAddress(printer[2]));
        }

        [Fact]
        public void GetIPV4FromIPv6_GivesTheIPv4AddressOfTheSameHost()
        {
            Assert.Equal(_printers[0][2], Engine().GetIPV4FromIPv6(_printers[0][3]));
        }

        [Fact]
        public void GivesADevicesIPv6AddressesAndDomainName()
        {
            var engine = Engine();
            var printer = _printers[0];
            var device = Discover(engine, printer);

            Assert.Equal(ReturnStatusType.Successful, engine.GetIPv6Addresses(device));
            Assert.Equal(printer[3], device.IPv6Addresses);
            Assert.Equal(1u, device.numIPv6Addresses);
            // The domain is the host name after its first dot, so "pr1.office.lan" gives
            // "office.lan".
            Assert.Equal(printer[1].Substring(printer[1].IndexOf('.') + 1), engine.RetrieveDomainNameFromDiscoveredDevice(device).DomainName);
        }

        [Fact]
        public void BuildIPPrintPath_PointsThePortAtTheDevice_AndFailsWhenTheSpoolerCantStart()
        {
            var engine = Engine();
            var printer = _printers[1];
            var device = Discover(engine, printer);
            try
            {
                Assert.Equal(ReturnStatusType.Successful, engine.BuildIPPrintPath(device));
                Assert.Equal(printer[2], engine.CurrentPrinterPort.HostNameOrIPAddress);
                // The port is named "IP_" followed by the IPv4 address and points at that address.
                Assert.Equal("IP_" + printer[2], engine.CurrentPrinterPort.PortName);
            }
            finally
            {
                // BuildIPPrintPath creates this port key in the registry, and it is removed here
                // so later runs start without it; false allows the key to be absent.
                Registry.LocalMachine.DeleteSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports\IP_" + printer[2], false);
            }

            var stopped = Engine(new StoppedSpooler());
            // A new engine whose spooler cannot be started gives SdiSdkNotInitialized and sets no
            // current port, even for a device that was already found.
            Assert.Equal(ReturnStatusType.SdiSdkNotInitialized, stopped.BuildIPPrintPath(device));
            Assert.Null(stopped.CurrentPrinterPort);
        }
    }
}
