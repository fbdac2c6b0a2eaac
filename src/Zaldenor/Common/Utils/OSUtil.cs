using System;
using System.Diagnostics;
using System.IO;

namespace Zaldenor.Common.Utils
{
	/// <summary>
	/// This class is used for utility functionality for different Operating Systems
	/// like distribution and such.
	/// </summary>
	public class OSUtil
	{
		/// <summary>
		/// Returns true if the operating system is windows, otherwise false.
		/// </summary>
		public static bool isWindows()
		{
			// Windows platform names (Win32NT, Win32Windows, Win32S, WinCE) start with "WIN", and
			// Unix does not.
			if(Environment.OSVersion != null)
				if(Environment.OSVersion.Platform.ToString().ToUpper().IndexOf("WIN") == 0)
					return true;
			
			return false;
		}
		
		
		/// <summary>
		/// This method returns true if windows version is Vista or higher. This can be used 
		/// to decied UAC related changes done by configure.
		/// </summary>
		public static bool isWindowsVistaOrHigher()
		{
			// Vista reports major version 6, and later Windows releases report 6 or higher.
			return Environment.OSVersion.Version.Major >= 6;
		}

		/// <summary>
		/// Returns true if the Operating System is Zaldenor XPE.
		/// </summary>
		public static bool isXPE()
		{
			string XpeEnv = Environment.GetEnvironmentVariable("RUNTIMESKUCODE");
			return (!string.IsNullOrEmpty (XpeEnv) && ("XPeCli".Equals (XpeEnv)));
		}		

		/// <summary>
		/// Return true if the operating system is 64 bits.
		/// </summary>
		public static bool is64bit()
		{
			// Only the value "amd64" counts as 64 bits, in any letter case; where the variable is
			// not set, as on Unix, the answer is false.
			return "amd64".Equals(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE")?.ToLower());
		}
		
		/// <summary>
		/// Determine if the process exists and if we should attempt to catch zombies.
		/// </summary>
		public static bool HasExited(Process p, bool tryForZombie)
		{
			// After /proc shows the process gone, reading p.HasExited lets the Process object
			// update its own state. Any error there is only logged.
			bool hasExited = HasExited(p.Id, tryForZombie);
			
			if(hasExited)
			{
				// Make sure we clear the Process.
				try
				{
					_ = p.HasExited;
				}
				catch(Exception e)
				{
					Console.Error.WriteLine("Error getting status of " + p.Id + " got exception " + e);
				}
			}
			
			return hasExited;
		}
		
		/// <summary>
		/// Determine if the process exists and if we should attempt to catch zombies.
		/// </summary>
		public static bool HasExited(int id, bool tryForZombie)
		{
			// Works only where /proc exists, which is why Windows is refused.
			if(isWindows())
				throw new Exception("You should be calling HasExited with on the process class.");
			
			bool ret = Directory.Exists("/proc/" + id);
			
			// A process (on Linux) in the zombie state will still have its /proc directory, 
			// but will be marked zombie in its /proc/[process id]/status file. We'll try to
			// catch that fact here.
			if(ret && tryForZombie && File.Exists("/proc/" + id + "/status"))
				try
				{
					// Verify that the file system has the zombie... classification
					string data = File.ReadAllText("/proc/" + id + "/status");
					
					// The State line in a Linux status file reads "(zombie)" for a process that
					// has ended but not been reaped.
					if(data.IndexOf("zombie") >= 0)
					{
						Console.WriteLine(id + " is a zombie");
						
						return true;	// We have a zombie, we pretend its gone.
					}
				}
				catch(Exception e)
				{
					Console.WriteLine("Error reading status: " + e);
				}
			
			// A /proc entry means the process still runs. No entry means it has exited.
			return !ret;
		}
	}
}
