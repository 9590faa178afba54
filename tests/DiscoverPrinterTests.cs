/*
 * Runs DiscoverPrinter.exe under Mono in each search mode ("All", "Wired", "Installed",
 * "IPv4Address") and checks the printers it saves against the rows of printers.txt. The Discover
 * helper reads the JSON file only after checking the exit code and the printed path, and every
 * test reads or replaces the same file in the temp folder.
 */
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class DiscoverPrinterTests
    {
        private const string Program = "DiscoverPrinter/DiscoverPrinter.exe";
        private const string PortsKey = @"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports";
        private static readonly string JsonFile = Path.Combine(Path.GetTempPath(), "printers.json");

        /// <summary>
        /// Runs DiscoverPrinter; it must print the JSON file's path, whose printers come back.
        /// </summary>
        private static JArray Discover(params string[] args)
        {
            // Item1 is the exit code and Item2 the whole standard output, so the path must be
            // printed with no newline or other text around it.
            var run = Programs.Run(Program, args);
            // A run that saved its file exits with 1, not 0; a run with nothing to search for
            // exits with 0 and prints nothing, as the last test checks.
            Assert.Equal(1, run.Item1);
            Assert.Equal(JsonFile, run.Item2);
            return JArray.Parse(File.ReadAllText(JsonFile));
        }

        /// <summary>
        /// The model names are sorted so that comparisons do not depend on the order in which
        /// printers were found.
        /// </summary>
        private static string[] Models(JArray printers)
        {
            return printers.Select(p => (string)p["ModelName"]).OrderBy(m => m).ToArray();
        }

        [Fact]
        public void All_SavesEveryPrinterWithItsAddresses_AndKeepsTheEarlierFile()
        {
            // The first run makes sure a file exists, so the second run has an earlier file to
            // keep as printers.json.bak.
            Discover("All");
            var printers = Discover("All");

            Assert.True(File.Exists(JsonFile + ".bak"));
            Assert.Equal(Programs.Printers().Length, printers.Count);
            foreach (var expected in Programs.Printers())
            {
                var found = printers.Single(p => (string)p["ModelName"] == expected[0]);
                Assert.Equal(expected[2], (string)found["IPv4Address"]);
                Assert.Equal(expected[3], (string)found["IPv6Addresses"]);
                Assert.Equal(expected[4], (string)found["HardwareAddress"]);
                // Only the part before the first dot is checked; for "pr1.office.lan" the saved
                // host name must start with "pr1".
                Assert.StartsWith(expected[1].Split('.')[0], (string)found["HostName"]);
            }
        }

        [Fact]
        public void All_PrintsNoPath_WhenTheFileCantBeWritten()
        {
            File.Delete(JsonFile);
            // A directory at the file's path makes writing the file fail, and the program must
            // then print no path.
            Directory.CreateDirectory(JsonFile);
            try
            {
                Assert.Equal("", Programs.Run(Program, "All").Item2);
            }
            finally
            {
                // Removing the directory lets later tests write the file again.
                Directory.Delete(JsonFile);
            }
        }

        [Fact]
        public void Wired_SavesThePrintersOnTheEthernetLink()
        {
            Assert.Equal(Programs.Printers().Select(p => p[0]).OrderBy(m => m), Models(Discover("Wired")));
        }

        [Fact]
        public void Installed_SavesOnlyPrintersThatAPortPointsAt_ByAddressOrHostName()
        {
            var printers = Programs.Printers();
            try
            {
                using (var ports = Registry.LocalMachine.CreateSubKey(PortsKey))
                {
                    // One port points at printers[1] by its IPv4 address and the other at
                    // printers[0] by its full host name, so each way of matching is tested once.
                    ports.CreateSubKey("test_by_address").SetValue("IPAddress", printers[1][2]);
                    ports.CreateSubKey("test_by_name").SetValue("HostName", printers[0][1]);
                }
                Assert.Equal(new[] { printers[0][0], printers[1][0] }.OrderBy(m => m), Models(Discover("Installed")));
            }
            finally
            {
                using (var ports = Registry.LocalMachine.OpenSubKey(PortsKey, true))
                {
                    // Passing false lets the cleanup run even when the key was never created.
                    ports.DeleteSubKey("test_by_address", false);
                    ports.DeleteSubKey("test_by_name", false);
                }
            }
        }

        [Fact]
        public void SearchByIPv4Address_SavesOnlyThatPrinter()
        {
            var printer = Programs.Printers()[2];
            Assert.Equal(new[] { printer[0] }, Models(Discover("IPv4Address", printer[2])));
        }

        [Fact]
        public void SearchWithoutItsValue_ExitsZeroAndPrintsNothing()
        {
            // The mode is given without the address it needs.
            var run = Programs.Run(Program, "IPv4Address");
            Assert.Equal(0, run.Item1);
            Assert.Equal("", run.Item2);
        }
    }
}
