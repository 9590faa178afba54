using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// The programs share printers.json in the temp folder and the registry, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    static class Programs
    {
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Runs a program of the output folder under Mono as a user does; returns its exit code and output.
        /// </summary>
        public static Tuple<int, string> Run(string program, params string[] args)
        {
            var start = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(Folder, program) }.Concat(args.Select(a => "\"" + a + "\""))))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, output);
            }
        }

        /// <summary>
        /// The stand-in printers: model, full host name, IPv4, IPv6, hardware address, protocols.
        /// </summary>
        public static string[][] Printers()
        {
            return File.ReadAllLines(Path.Combine(Folder, "printers.txt"))
                .Where(line => line.Trim() != "" && !line.StartsWith("#"))
                .Select(line => line.Split('|'))
                .ToArray();
        }
    }
}
