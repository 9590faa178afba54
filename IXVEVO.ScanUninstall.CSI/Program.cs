using System;
using Microsoft.Win32;

namespace IXVEVO.ScanUninstall.CSI
{
    class Program
    {
        static readonly NLog.Logger _log = NLog.LogManager.GetLogger("ScanUninstall");

		/// <summary>
		/// Launch uninstaller
		/// </summary>
        static void Main(string[] args)
        {
			try
			{
				string uninstString = (string)Registry.GetValue(args[0], "UninstallString_HPSilent", null);
				_log.Debug("UninstallString retrieved from {0} : {1}", args[0], uninstString);
				if(!String.IsNullOrEmpty(uninstString))
				{
				    ProcessStart ps = new ProcessStart();
					// Every "/S" is removed from the stored string and one "/S" is passed as the
					// first argument instead.
					string sanitizedArgs = uninstString.Replace("/S", "");
					// The path ends at its closing quote or, unquoted, where its first switch begins;
					// the switches after it follow "/S".
					string switches = "";
					int pathEnd = sanitizedArgs.StartsWith("\"") ? sanitizedArgs.IndexOf('"', 1) + 1 : sanitizedArgs.IndexOf(" /");
					if (pathEnd > 0)
					{
						switches = sanitizedArgs.Substring(pathEnd);
						sanitizedArgs = sanitizedArgs.Remove(pathEnd);
					}

					// Paths that are not quoted get wrapped in quotes; Setup takes them off again and
					// passes the path with its spaces as a single file name.
					if (!sanitizedArgs.StartsWith("\""))
					{
						_log.Debug("Adding quotes");
						sanitizedArgs = String.Format("\"{0}\"",sanitizedArgs);
					}
					
					ps.Setup(sanitizedArgs, "/S" + switches);
					_log.Debug("Process to start {0} {1}", ps.PSI.FileName, ps.PSI.Arguments);
					ps.Start();
					// The two second pause gives the uninstaller time to start its child processes
					// before the process tree is walked.
					System.Threading.Thread.Sleep(2000);
					ps.WaitForCompletion();
					_log.Debug("Process completed");
				}
				else
				{
					_log.Debug("Registry value is null or empty");
				}
				
			} catch( Exception e)
			{
				_log.Debug("Exception encountered : {0}", e);
				Environment.ExitCode = 1;
			}  	
        }
    }
}
