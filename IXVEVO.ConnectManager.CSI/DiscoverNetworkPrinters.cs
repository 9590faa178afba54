using IXVEVO.CommonTools.CSI;
using System;
using System.Diagnostics;
using System.IO;

namespace IXVEVO.ConnectManager.CSI
{
    /// <summary>
    /// This the process which calls the discover printer helper
    /// </summary>
    class DiscoverNetworkPrinters
    {
        /// <summary>
        /// The m logger
        /// </summary>
        private ILogger m_logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="DiscoverNetworkPrinters"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        public DiscoverNetworkPrinters(ILogger logger)
        {
            m_logger = logger;
        }

        /// <summary>
        /// This process calls the discover exe
        /// </summary>
        public ReturnStatusType StartDiscoveryProcess(DeviceDiscoveryType type, string value, ref string fileName)
        {
            ReturnStatusType returnValue = ReturnStatusType.ERROR;
            Process process = new Process();
            ProcessStartInfo processInfo;
            string output = string.Empty;
            string parameter = string.Empty;
            // Type and value are joined by one space; a value containing spaces reaches the helper
            // as several arguments.
            parameter = type.ToString() + " " + value;
            m_logger.LogInfo(@"DiscoverNetworkPrinters:StartProcess Parameter: " + parameter, LogCat.CSPProcess);
            m_logger.LogInfo(@"DiscoverNetworkPrinters:StartProcess Parameter: " + System.IO.Directory.GetCurrentDirectory(), LogCat.CSPProcess);
            // The path is built on the current directory logged above, not the assembly folder, so
            // launching from elsewhere makes Start throw.
            processInfo = new ProcessStartInfo(Path.Combine(Directory.GetCurrentDirectory(), "DiscoverPrinter", "DiscoverPrinter.exe"), parameter);

            try
            {
                processInfo.RedirectStandardOutput = true;
                processInfo.WindowStyle = ProcessWindowStyle.Hidden;
                processInfo.UseShellExecute = false;
                processInfo.CreateNoWindow = true;
                processInfo.RedirectStandardError = true;
                process.StartInfo = processInfo;
                process.Start();
                // Stderr is drained in the background, so the helper cannot block on it either.
                process.BeginErrorReadLine();

                // Stdout is read to the end before waiting for exit, so the helper cannot block on
                // a full output pipe while this thread waits for it to finish.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                int exitCode = process.ExitCode;

                // An exit code of 1 is the success signal here; any other code, including 0,
                // leaves the result as ERROR and fileName unchanged.
                if (exitCode == 1)
                {
                    // The whole stdout text becomes the file name, with nothing trimmed, so any
                    // trailing newline the helper prints stays in it.
                    fileName = output;
                    m_logger.LogInfo(@"DiscoverNetworkPrinters:StartProcess - File Name: " + fileName, LogCat.CSPProcess);
                    returnValue = ReturnStatusType.Successful;
                }
                else
                {
                    m_logger.LogInfo(@"DiscoverNetworkPrinters:StartProcess - Exit Code: " + exitCode, LogCat.CSPProcess);
                }
            }
            catch (Exception ex)
            {
                // A failed start or read is logged and reported as ERROR, never thrown to the
                // caller.
                m_logger.LogInfo(@"DiscoverNetworkPrinters:StartProcess - error :" + ex, LogCat.CSPProcess);
                returnValue = ReturnStatusType.ERROR;

            }
            process.Dispose();
            m_logger.LogInfo(@"DiscoverNetworkPrinters:StartProcess - result: " + returnValue, LogCat.CSPProcess);
            return returnValue;
        }
    }
}
