using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class ScanUninstallTests
    {
        [Theory]
        [InlineData(" /S", "/S")]
        [InlineData(" /S /norestart", "/S /norestart")]
        public void RunsTheSilentUninstallerNamedInTheRegistry_AndWaitsForIt(string stored, string arguments)
        {
            // A folder whose name has a space; the uninstaller records its arguments and, after a child
            // process of its own has slept, writes a marker.
            var folder = Path.Combine(Path.GetTempPath(), "scan uninstall test");
            var uninstaller = Path.Combine(folder, "uninstall.sh");
            Directory.CreateDirectory(folder);
            File.WriteAllText(uninstaller, "#!/bin/sh\necho \"$@\" > args\nsleep 4\ntouch done\n");
            Process.Start("chmod", "+x \"" + uninstaller + "\"").WaitForExit();
            const string key = @"Software\ScanUninstallTest";
            try
            {
                using (var product = Registry.CurrentUser.CreateSubKey(key))
                {
                    product.SetValue("UninstallString_HPSilent", uninstaller + stored);
                }
                Directory.SetCurrentDirectory(folder);

                var clock = Stopwatch.StartNew();
                Programs.Run("ScanUninstall.exe", @"HKEY_CURRENT_USER\" + key);

                Assert.True(File.Exists(Path.Combine(folder, "done")));
                Assert.Equal(arguments, File.ReadAllText(Path.Combine(folder, "args")).Trim());
                // Not the 2 s + 10 s fixed pause taken when the process tree can't be read.
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), clock.Elapsed.ToString());
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
                Directory.SetCurrentDirectory(Programs.Folder);
                Directory.Delete(folder, true);
            }
        }
    }
}
