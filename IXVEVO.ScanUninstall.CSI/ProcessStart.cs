/*
 * Wraps one System.Diagnostics.Process. A Setup overload builds or takes the ProcessStartInfo,
 * Start launches the process and records its id, and the other members read its output, wait on
 * it, read its exit code or stop it. Setup must run before Start, because it creates the Process
 * object that Start and the later calls use. The no-argument WaitForCompletion also waits for the
 * processes the launched one has started, found through WMI's Win32_Process parent ids.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;

namespace IXVEVO.ScanUninstall.CSI
{	
	public class ProcessStart
	{
		private readonly static NLog.Logger _log = NLog.LogManager.GetLogger("ScanUninstall");
		private	Process m_process;
		public 	ProcessStartInfo PSI { get; set; }
		public int      ProcessId { get; set; }

		public void Setup( string processName, string arguments)
		{
			_log.Debug("ProcessStart ProcessName: " + processName);
			_log.Debug("ProcessStart Arguments: " + arguments);
			m_process = new Process();
			// Mono starts no file name wrapped in quotes, so the quotes, and the spaces inside them,
			// are taken off its ends; the name is passed whole, spaces and all.
			PSI = new ProcessStartInfo(processName.Trim('"', ' '))
			{
				Arguments = arguments,
				RedirectStandardOutput = true,
				WindowStyle = ProcessWindowStyle.Hidden,
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardError = true

			};
		}
		public void Setup(string workingStartUpDir, string processName, string arguments)
		{
			if( (workingStartUpDir != null) && (workingStartUpDir != "") )
			{
				_log.Debug("ProcessStart Workingdir/Startup Dir: " + workingStartUpDir);
				Setup( Path.Combine(workingStartUpDir, processName), arguments);
				// Set after the inner Setup call because that call replaces PSI.
				PSI.WorkingDirectory = workingStartUpDir;
			}
			else
			{
				Setup( processName, arguments );
			}
		}
		/// <summary>
		/// The given settings are used unchanged, so GetOutput and GetError work only if it
		/// redirects those streams.
		/// </summary>
		public void Setup(ProcessStartInfo psi)
		{
			_log.Debug("ProcessStart Setup with process start info");
			m_process = new Process();
			PSI = psi;
		}
		public void Start()
		{
			if (PSI == null)
			{
				throw new ApplicationException("Process Start Info not initialized (need to run setup before Start).");
			}

			m_process.StartInfo = PSI;
			m_process.Start();
			ProcessId = m_process.Id;
		}
		/// <summary>
		/// ReadToEnd blocks until the process closes its standard output.
		/// </summary>
		public string GetOutput()
		{
			return m_process.StandardOutput.ReadToEnd();
		}
		public string GetError()
		{
			return m_process.StandardError.ReadToEnd();
		}

		public void WaitForCompletion()
		{
			WaitForProcessAndChildren(ProcessId);
		}

		/// <summary>
		/// Waits depth-first, so each child, and through the recursion each grandchild, is waited
		/// on before its parent. A pid that has already exited is only logged. Any other failure,
		/// such as a WMI error, replaces the whole wait with a 10-second sleep.
		/// </summary>
		private void WaitForProcessAndChildren( int pid )
		{
			try
			{
				// Lists only the children that exist at this moment, so children started later are
				// not waited on.
				ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"Select * From Win32_Process Where ParentProcessID=" + pid);
				ManagementObjectCollection moc = searcher.Get();

				foreach (ManagementObject mo in moc)
				{
					WaitForProcessAndChildren(Convert.ToInt32(mo["ProcessID"]));
					mo.Dispose();
				}
				moc.Dispose();
				searcher.Dispose();
				try
				{
					Process proc = Process.GetProcessById(pid);		        
					_log.Debug("Waiting for {0} to complete", proc.ProcessName);
					proc.WaitForExit();
					proc.Dispose();
				}
				catch (ArgumentException)
				{
					_log.Debug("Process already exited");
				}
			}
			catch (Exception ex)
			{
				_log.Debug("Exception encountered {0}",ex.Message);
				_log.Debug("Just wait for 10 seconds before continuing");
				System.Threading.Thread.Sleep(10000);
			}
			
		}	
	   
		/// <summary>
		/// Waits on the launched process alone, not its children, and does not report a timeout.
		/// </summary>
		public void WaitForCompletion( int milliseconds )
		{
			m_process.WaitForExit( milliseconds );
		}

		public int GetReturnValue()
		{
			if( m_process.HasExited == true )
			{
			   _log.Debug("ProcessStart ExitCode: " + m_process.ExitCode);
				return m_process.ExitCode;
			}
			else
			{
				_log.Debug("ProcessStart throwing exception; return value requested, but process has not exited");
				throw new ApplicationException("Request for return value, but process has not exited.");
			}
		}

		public bool HasExited()
		{
			return m_process.HasExited;
		}

		/// <summary>
		/// The process first gets a request to close its main window and, if it is still running,
		/// is then killed. Each step waits up to 4000 ms, and the result is whether the process has
		/// exited.
		/// </summary>
		public bool StopProcess()
		{
			if( m_process.HasExited == false )
			{
				_log.Debug("Request to Stop Process, Process has not exited. Attempting to Close Main Window.");
				if(m_process.CloseMainWindow() == true)
				{
					_log.Debug("Request to Stop Process, Close Main Window successfully called.");
					m_process.WaitForExit( 4000 );
				}
			}

			if( m_process.HasExited == false )
			{
				_log.Debug("Request to Stop Process, Process has not exited. Attempting to Kill.");
				m_process.Kill();
				m_process.WaitForExit( 4000 );
			}

			_log.Debug("Stop Process returning " + m_process.HasExited.ToString() );

			return m_process.HasExited;
		}

	}
}
