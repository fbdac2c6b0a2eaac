/*
 * Reads and applies network adapter settings by running operating system tools and parsing their
 * text output. GetNICs and setNICInformation choose the Windows or Linux path through
 * OSUtil.isWindows, so any non-Windows system takes the Linux path. Reads go through executeProc,
 * which captures standard output. The Linux write runs a helper script through sudo, while the
 * Windows write runs netsh commands one after another, waiting on each. ASetNic runs the write on
 * a background thread and returns at once.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Zaldenor.Common.Utils
{
	public delegate void SetNICDelegate (NIC nic);

	public class NICUtil
	{
		/// <summary>
		/// Carries the NIC from ASetNic to the thread method, since ThreadStart takes no arguments;
		/// each call makes its own NICUtil, so concurrent calls share nothing here.
		/// </summary>
		private NIC nicToSet;

		private NICUtil(): base()
		{	}

		/// <summary>
		/// Set a NIC's config. This method will spawn a thread to handle the changing and return
		/// immediately.
		/// </summary>
		/// <param name="nic">The NIC to set the config for</param>
		public static void ASetNic(NIC nic)
		{
			NICUtil theNICUtil = new NICUtil();
			theNICUtil.nicToSet = nic;
			Thread t = new Thread(new ThreadStart(theNICUtil.SetNicThread));
			// A background thread does not keep the process alive, so a change still running at
			// shutdown can be cut off, and the caller gets no signal when it ends.
			t.IsBackground = true;
			t.Start();
		}

		private void SetNicThread()
		{
			setNICInformation(nicToSet);
		}

		public static NIC[] GetNICs()
		{
			if(OSUtil.isWindows())
				return getWindowsNICs();
			else
				return getLinuxNICs();
		}

		public static void setNICInformation(NIC n)
		{
			if(OSUtil.isWindows())
				setWindowsNIC(n);
			else
				setLinuxNIC(n);
		}

		/// <summary>
		/// Works in four passes: adapters, MAC, IP and mask from ifconfig -a; DNS servers from
		/// /etc/resolv.conf; DHCP from a Debian or Gentoo config file; the default gateway from
		/// route -n. Values that are not found stay null.
		/// </summary>
		private static NIC[] getLinuxNICs()
		{
			ArrayList NICList = new ArrayList();
			string outString = executeProc("ifconfig", "-a");

			NIC currNic = null;

			Regex splitReg = new Regex(@"\n");
			// A header line starts with a letter or digit followed by whitespace, as in "eth0"
			// plus spaces; indented detail lines fail this test, so they attach to the latest
			// adapter.
			Regex adapterReg = new Regex(@"^[a-zA-Z0-9][a-zA-Z0-9]*[ \t][ \t]*");

			// Only uppercase hex letters match, and the part after the space is kept as the MAC.
			Regex macReg = new Regex(@"HWaddr [A-Z0-9][A-Z0-9]:[A-Z0-9][A-Z0-9]:[A-Z0-9][A-Z0-9]:[A-Z0-9][A-Z0-9]:[A-Z0-9][A-Z0-9]:[A-Z0-9][A-Z0-9]");
			
			Regex ipReg = new Regex(@"inet addr:[0-9][0-9]*\.[0-9][0-9]*\.[0-9][0-9]*\.[0-9][0-9]*");
			Regex subnetReg = new Regex(@"Mask:[0-9][0-9]*\.[0-9][0-9]*\.[0-9][0-9]*\.[0-9][0-9]*");
			Regex removeSpacesReg = new Regex(@"[ \t]*$");
			
			Regex dnsReg = new Regex(@"nameserver[ \t][ \t]*..*");
			Regex changeTabReg = new Regex(@"[ \t][ \t]*");

			Regex gatewayReg = new Regex(@"^0.0.0.0[ \t][ \t]*[0-9][0-9]*\.[0-9][0-9]*\.[0-9][0-9]*\.[0-9][0-9]*");
			Regex removeGatewayReg = new Regex(@"^0.0.0.0[ \t][ \t]*");

			foreach(string line in splitReg.Split(outString))
			{
				Match adapterMatch = adapterReg.Match(line);

				if(adapterMatch.Success)
				{
					currNic = new NIC();
					NICList.Add(currNic);
					currNic.AdapterName = removeSpacesReg.Replace(adapterMatch.Value, "");
				}

				// Lines before the first adapter header are skipped.
				if(currNic != null)
				{
					Match m = macReg.Match(line);

					if(m.Success)
						currNic.MACAddress = m.Value.Split(' ')[1];
					
					m = ipReg.Match(line);

					if(m.Success)
						currNic.IPAddress = m.Value.Split(':')[1];
						
					m = subnetReg.Match(line);

					if(m.Success)
						currNic.Subnet = m.Value.Split(':')[1];
				}
			}

			ArrayList DNSList = new ArrayList();

			StreamReader r = null;

			// A missing or unreadable resolv.conf is ignored and leaves DNS null on every NIC.
			try
			{
				r = new StreamReader(@"/etc/resolv.conf");
			}
			catch(Exception)
			{}

			if(r != null)
			{
				string line = null;

				while((line = r.ReadLine()) != null)
				{
					Match dnsMatch = dnsReg.Match(line);

					// Runs of tabs and spaces become one space, so element 1 of the split is the
					// server after "nameserver".
					if(dnsMatch.Success)
						DNSList.Add(changeTabReg.Replace(dnsMatch.Value, " ").Split(' ')[1].Trim());
				}

				r.Close();
			}

			// Every adapter gets the same server list, each in its own array.
			if(DNSList.Count > 0)
				foreach(NIC a in NICList)
					a.DNS = (string[])DNSList.ToArray(typeof(string));

			// DHCP defaults to true; only a static entry in a config file below turns it off.
			foreach(NIC a in NICList)
				a.DHCP = true;

			// Resets the reader so the checks below see only the file opened next; only the first
			// of the two config files that exists is read.
			r = null;

			// Debian style config file
			if(File.Exists("/etc/network/interfaces"))
			{
				try
				{
					r = new StreamReader(@"/etc/network/interfaces");
				}
				catch(Exception)
				{}

				if(r != null)
				{
					string line = null;
			
					while((line = r.ReadLine()) != null)
					{
						foreach(NIC a in NICList)
						{
							// Each line is tested against every adapter, so the last iface line
							// for an adapter decides: "iface eth0 inet static" sets false and
							// "iface eth0 inet dhcp" sets true.
							Regex re = new Regex(@"^iface " + a.AdapterName + @" inet dhcp");
			
							if(re.Match(line).Success)
								a.DHCP = true;
							else
							{
								re = new Regex(@"^iface " + a.AdapterName + @" inet static");
			
								if(re.Match(line).Success)
									a.DHCP = false;
							}
						}
					}

					r.Close();
				}
			}
			else if(File.Exists("/etc/conf.d/net"))  //Gentoo style configuration
			{
				try
				{
					r = new StreamReader(@"/etc/conf.d/net");
				}
				catch(Exception)
				{}

				if(r != null)
				{
					string line = null;
			
					while((line = r.ReadLine()) != null)
					{
						foreach(NIC a in NICList)
						{
							// Matches a line like config_eth0=( "dhcp" ), where the one character
							// after the name is normally '='; any other line starting config_eth0
							// marks the adapter static.
							Regex re = new Regex(@"^config_" + a.AdapterName + @"[ \t]*.[ \t]*\([ \t]*""dhcp""[ \t]*\)[ \t]*");
			
							if(re.Match(line).Success)
								a.DHCP = true;
							else
							{
								re = new Regex(@"^config_" + a.AdapterName);
			
								if(re.Match(line).Success)
									a.DHCP = false;
							}
						}
					}

					r.Close();
				}
			}
			
			outString = executeProc("route", "-n");

			foreach(string line in splitReg.Split(outString))
			{
				Match gatewayMatch = gatewayReg.Match(line);

				if(gatewayMatch.Success)
				{
					string gate = removeGatewayReg.Replace(gatewayMatch.Value, "");
					foreach(NIC a in NICList)
						a.Gateway = gate;
				}
			}

			return ((NIC[])NICList.ToArray(typeof(NIC)));
		}

		/// <summary>
		/// Turns the NIC into flags for changeip.sh: -h adapter, -d when DHCP, -i, -s, -g, and one
		/// -D per DNS entry, skipping null or empty values. For eth0 with DHCP on and nothing else
		/// set, the arguments are "-h eth0 -d".
		/// </summary>
		private static void setLinuxNIC(NIC n)
		{
			StringBuilder execStr = new StringBuilder();

			if(n.AdapterName != null && n.AdapterName.Length > 0)
				execStr.Append(@"-h ").Append(SafeArg(n.AdapterName)).Append(' ');
			
			if(n.DHCP)
				execStr.Append(@"-d ");
			
			if(n.IPAddress != null && n.IPAddress.Length > 0)
				execStr.Append(@"-i ").Append(SafeArg(n.IPAddress)).Append(' ');

			if(n.Subnet != null && n.Subnet.Length > 0)
				execStr.Append(@"-s ").Append(SafeArg(n.Subnet)).Append(' ');
			
			if(n.Gateway != null && n.Gateway.Length > 0)
				execStr.Append(@"-g ").Append(SafeArg(n.Gateway)).Append(' ');

			if(n.DNS != null)
				foreach (string dns in n.DNS)
					if(dns != null && dns.Length > 0)
						execStr.Append(@"-D ").Append(SafeArg(dns)).Append(' ');
			
			// Every flag ends with a space, so the last one is dropped; an empty builder is left
			// alone.
			if(execStr.Length > 0)
				execStr.Remove(execStr.Length - 1,1);

			// Needs ZALDENOR_DIR to be set. Runs through sudo with shell execute, so no output is
			// read.
			executeProc("/usr/bin/sudo", Path.Combine(Path.Combine(Environment.GetEnvironmentVariable("ZALDENOR_DIR"), "host"), "changeip.sh") + " " + execStr.ToString(), false);
					
		}

		/// <summary>
		/// Parses ipconfig /all line by line: an "Ethernet adapter Name:" header starts a new NIC,
		/// and indented "Label . . . : value" lines set its fields by label, with an empty value
		/// stored as null.
		/// </summary>
		private static NIC[] getWindowsNICs()
		{
			ArrayList NICList = new ArrayList();

			NIC currNic = null;

			string outString = executeProc("ipconfig", "/all");

			Regex splitReg = new Regex(@"\r\n");
			Regex adapterReg = new Regex(@"^Ethernet adapter ..*:");
			Regex removeAdapterReg = new Regex(@"^Ethernet adapter ");
			// A detail line is indented and has ": " after its label; DNS continuation lines carry
			// no ": " and fail this test.
			Regex infoReg = new Regex(@"[ \t][ \t]*[a-zA-Z0-9]..*[. ]*: ");
			Regex removeTabReg = new Regex(@"^[ \t][ \t]*");
			Regex remSpacesReg = new Regex(@"[ \t]*$");
			Regex remDotsReg = new Regex(@"[. ]*: $");
			// Greedy, so everything through the last " . : " is removed and the rest of the line
			// is the value.
			Regex valueReg = new Regex(@"..* \. : ");

			ArrayList dns = null;

			bool lastWasDNS= false;

			foreach(string line in splitReg.Split(outString))
			{
				Match m = adapterReg.Match(line);

				if(m.Success)
				{
					// A pending DNS list belongs to the adapter before this header, so it is
					// stored before currNic moves on.
					if(dns != null)
					{
						currNic.DNS = (string[])dns.ToArray(typeof(string));
						dns = null;
					}

					currNic = new NIC();
					NICList.Add(currNic);

					string tmpString = removeAdapterReg.Replace(m.Value, "");

					// Drops the colon that ends the header.
					currNic.AdapterName = tmpString.Substring(0, tmpString.Length - 1);
					lastWasDNS = false;
				}
				else
				{
					m = infoReg.Match(line);

					if(m.Success)
					{
						string type =  m.Value;
						// For "   Subnet Mask . . . . : " the steps below leave "SUBNET MASK".
						type = removeTabReg.Replace(type, "");
						type = remDotsReg.Replace(type, "");
						type = type.ToUpper();

						string val = valueReg.Replace(line, "");
						val = remSpacesReg.Replace(val, "");
	
						val = val.Length == 0 ? null : val;
	
						// Other labels set nothing but end a DNS list; Physical Address has its
						// dashes turned into colons.
						if(type.Equals("IP ADDRESS"))
							currNic.IPAddress = val;
						else if(type.Equals("PHYSICAL ADDRESS"))
							currNic.MACAddress = val?.Replace('-',':');
						else if(type.Equals("SUBNET MASK"))
							currNic.Subnet = val;
						else if(type.Equals("DEFAULT GATEWAY"))
							currNic.Gateway = val;
						else if(type.Equals("DHCP ENABLED"))
						{
							// Only "Yes", in any letter case, enables DHCP; a null value or
							// anything else disables it.
							if(val?.Trim().ToUpper() == "YES")
								currNic.DHCP = true;
							else
								currNic.DHCP = false;
								
						}
						else if(type.Equals("DNS SERVERS"))
						{
							// Starts a new list with the value on the label line; continue skips
							// the reset below, so the following unlabeled lines are added as
							// further servers.
							dns = new ArrayList();
							dns.Add(val?.Trim());
							lastWasDNS = true;
							continue;
						}

						lastWasDNS = false;
					}
					else if(lastWasDNS)
					{
						string tmpVal = removeTabReg.Replace(line, "");
						tmpVal = remSpacesReg.Replace(tmpVal, "");
						
						dns.Add(tmpVal.Trim());
					}
				}
			}

			// Stores the last adapter's list, since no later header comes to store it.
			if(dns != null)
			{
				currNic.DNS = (string[])dns.ToArray(typeof(string));
				dns = null;
			}
			
			return ((NIC[])NICList.ToArray(typeof(NIC)));
		}

		/// <summary>
		/// Reads DNS[0] and DNS[1] where DNS holds them. A null entry means no server at that
		/// position.
		/// </summary>
		private static void setWindowsNIC(NIC n)
		{
			// Note: Just refresh the current dns server in DHCP since the netsh
			// in Windows XP/2000 doesn't support bindings from it yet.
			
			if(n.DHCP)
			{
				// Each netsh run is awaited, so the address change finishes before any DNS command
				// starts; only DNS[0] and DNS[1] are ever sent.
				string args = @"interface ip set address name=""" + SafeName(n.AdapterName) + "\"\tsource=dhcp";
					ProcessStartInfo cmd = new ProcessStartInfo ("netsh", args);
					cmd.CreateNoWindow = true;
					cmd.UseShellExecute = true;

					Process.Start(cmd).WaitForExit();
				// With a first server given it is set as primary and a second is added at index 2;
				// otherwise DNS is left to DHCP and the method returns.
				if(n.DNS != null && n.DNS.Length > 0 && n.DNS[0] != null)
				{
					args = @"interface ip set dns """ + SafeName(n.AdapterName) + @""" dhcp " + SafeArg(n.DNS[0]) + @" none";

					cmd.Arguments = args;
					Process.Start(cmd).WaitForExit();
					if(n.DNS.Length > 1 && n.DNS[1] != null)
					{
						args = @"interface ip add dns """ + SafeName(n.AdapterName) + @""" " + SafeArg(n.DNS[1]) + " index=2";
						cmd.Arguments = args;

						Process.Start(cmd).WaitForExit();
					}
				}
				else
				{
					args = @"interface ip set dns """ + SafeName(n.AdapterName) + @""" dhcp";

					cmd.Arguments = args;
					Process.Start(cmd).WaitForExit();
					return;
				}
			}
			else
			{
				ProcessStartInfo cmd = new ProcessStartInfo ("netsh");
				string args = null;

				// Without an IP address no address command runs, but DNS below is still set.
				if(n.IPAddress != null)
				{
					args = @"interface ip set address name=""" + SafeName(n.AdapterName) + "\"\tsource=static addr=" + SafeArg(n.IPAddress);
					
					if(n.Subnet != null)
						args += " mask=" + SafeArg(n.Subnet);

					if(n.Gateway != null)
						args += " gateway=" + SafeArg(n.Gateway);

					// Hack based on not being able to find the underlying API spec. This sets the LAN
					// metric to 1 so that it will be looked at by windows before the NIC card is used.
					args += " gwmetric=1";

					cmd.Arguments = args;
					cmd.CreateNoWindow = true;
					cmd.UseShellExecute = true;

					Process.Start(cmd).WaitForExit();
				}

				if(n.DNS != null && n.DNS.Length > 0 && n.DNS[0] != null)
				{
					args = @"interface ip set dns """ + SafeName(n.AdapterName) + @""" static " + SafeArg(n.DNS[0]) + " none";

					cmd.Arguments = args;
					Process.Start(cmd).WaitForExit();

					if(n.DNS.Length > 1 && n.DNS[1] != null)
					{
						args = @"interface ip add dns """ + SafeName(n.AdapterName) + @""" " + SafeArg(n.DNS[1]) + " index=2";
						cmd.Arguments = args;

						Process.Start(cmd).WaitForExit();
					}
				}
			}
		}

		// Removes quotes and whitespace so a value cannot add further arguments.
		private static string SafeArg(string value)
		{
			// Null passes through; the value ` a b"c ` becomes `abc`.
			if(value == null)
				return null;

			StringBuilder sb = new StringBuilder();
			foreach(char c in value)
				if(c != '"' && !char.IsWhiteSpace(c))
					sb.Append(c);

			return sb.ToString();
		}

		// Removes quotes so a quoted name cannot be closed early.
		private static string SafeName(string value)
		{
			// Whitespace is kept because the name is placed inside quotes in the netsh command.
			return value == null ? null : value.Replace("\"", "");
		}

		// This will get the output from a command run on the system.
		private static string executeProc(string name, string args)
		{
			return executeProc(name,args,true);
		}

		/// <summary>
		/// With getOutput true, standard output and error are redirected, which needs
		/// UseShellExecute off, and the captured output is returned; with false, nothing is
		/// captured and null is returned.
		/// </summary>
		private static string executeProc(string name, string args, bool getOutput)
		{
			Process p = new Process();
			
			p.StartInfo.FileName = name;
			p.StartInfo.UseShellExecute = !getOutput;

			if(getOutput)
			{
				p.StartInfo.RedirectStandardOutput = true;
				p.StartInfo.RedirectStandardError = true;
			}
			p.StartInfo.CreateNoWindow = true;
			p.StartInfo.Arguments = args;

			Console.WriteLine("Starting process " + p.StartInfo.FileName + " " + p.StartInfo.Arguments);

			p.Start();

			string output = null;
			if(getOutput)
			{
				// Reading to the end before WaitForExit keeps the child from blocking on a full
				// output pipe while this thread waits for it to exit.
				output = p.StandardOutput.ReadToEnd();
				Console.WriteLine("Got output " + output);
			}

			p.WaitForExit();

			try
			{
				// The exit code is read only so that a failure to get it is logged; its value is
				// not used.
				_ = p.ExitCode;
			}
			catch(Exception e)
			{
				Console.WriteLine("Error getting exit code for process " + name + " got exception: " + e);
			}

			return output;
		}
	}
}
