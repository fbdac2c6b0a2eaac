/*
 * Keeps string preferences in a hashtable that mirrors an XML file under the common application
 * data folder. The static constructor loads the file and starts a watcher that reloads it when the
 * file changes or is deleted. Get(key) rereads the file before each lookup, and Set with a
 * non-null value or Remove of an existing key rewrites the whole file. The typed Get overloads
 * parse the stored text and, when the key is missing or unparsable, store the default and return
 * it. Public methods and the watcher handler share one lock.
 */
using System;
using System.Collections;
using System.Xml;
using System.IO;
using Microsoft.Win32;
using System.Globalization;

namespace SelsaNix.Utils
{
	#region	Documentation

	///<summary>
	///	Static class to access user preferences.
	/// </summary>
	/// 
	///<link rel="src" href="Client/Utils/Preferences.cs"/>

	#endregion
	public class Preferences
	{
		static object locker  = new object();
		/// <summary>
		/// Written and parsed with the invariant culture; changing it makes ParseExact fail on
		/// existing files, and the failure leaves the loaded values as they were.
		/// </summary>
		private const string DATE_FORMAT = @"MM/dd/yyyy hh:mmtt G\MTzzz";

		public const string COLOR_DEPTH = "rdp.colorDepth";
		public const string CONNECT_CONSOLE = "rdp.connectToConsole";

		public const string REDIRECT_DRIVES = "rdp.redirect.drives";
		public const string REDIRECT_PORTS = "rdp.redirect.ports";
		public const string REDIRECT_PRINTERS = "rdp.redirect.printers";
		public const string REDIRECT_SMARTCARDS = "rdp.redirect.smartcards";
		public const string REDIRECT_AUDIO = "rdp.redirect.audio";
		public const string PERM_ADDRESS = "manual";
		#region "apz book directory"
		private static string apzDirectory = null;
		public static string APZ_DIRECTORY
		{
			get 
			{
				if (apzDirectory == null)
				{
					apzDirectory =
						Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
						@"\zaldenor\client\";
				}
				return apzDirectory;
			}
		}
		#endregion
		#region "PREFERENCES FILENAME"
		/// <summary>
		/// Static field initializers run before the static constructor body, so the path is set by
		/// the time ReadConf runs there.
		/// </summary>
		private static string PREF_CONF	= APZ_DIRECTORY + "preferences.xml";
		#endregion

		#region	Documentation
		/// <Summary>
		///	Created time of preferences.xml file.
		///	</Summary>
		#endregion
		public static DateTime Created
		{
			get
			{
				return created;
			}
		}	
		static DateTime created = DateTime.MinValue;
		#region	Documentation
		/// <Summary>
		///	Last modification time of preferences.xml file.
		///	</Summary>
		#endregion
		public static DateTime Modified
		{
			get
			{
				return modified;
			}
		}
		static DateTime modified = DateTime.MinValue;
		static DateTime fileMod = DateTime.MinValue;

		#region "Prefernce Hash table."
		private static Hashtable prefs = new Hashtable();
		#endregion
		static Preferences()
		{
			// With no file, ReadConf returns early, so prefs stays empty and both dates stay at
			// MinValue.
			ReadConf();
			FileInfo configFile = new FileInfo(PREF_CONF);
			try 
			{
				// If the directory does not exist this throws; the class then works without live
				// reloading.
				FileSystemWatcher watch = new FileSystemWatcher(configFile.Directory.FullName, configFile.Name);
				watch.EnableRaisingEvents = true;
				watch.Changed += new FileSystemEventHandler(watch_Changed);
				// On delete, ReadConf finds no file and returns, so the values in memory survive.
				watch.Deleted += new FileSystemEventHandler(watch_Changed);
			} 
			catch (Exception ex) 
			{
				Console.WriteLine("Could not create filewatch: " + ex);
			}
		}
		private Preferences()
		{

		}
		public static bool Get(string key, bool defaultValue)
		{
			lock(locker)
			{
				// Each Get(key) rereads the file. The nested locks are fine because Monitor locks
				// are reentrant for the same thread.
				if (Get(key) != null)
				{
					try  
					{ 
						return bool.Parse(Get(key)); 
					}
					catch(Exception ex) 
					{ 
						Console.WriteLine("Error getting boolean : " + Get(key) + " : " + ex); 
					}
				}

				// Also overwrites an unparsable stored value. bool.ToString gives "True" or
				// "False", which bool.Parse accepts.
				Set(key, defaultValue.ToString());

				return defaultValue;
			}
		}
		public static int Get(string key, int defaultValue)
		{
			lock(locker)
			{
				if (Get(key) != null)
				{
					try 
					{ 
						return int.Parse(Get(key)); 
					}
					catch(Exception ex) 
					{ 
						Console.WriteLine("Error getting int : " + Get(key) + " : " + ex); 
					}
				}

				Set(key, "" + defaultValue);

				return defaultValue;
			}
		}
		public static string Get(string key, string defaultValue)
		{
			lock(locker)
			{
				string value = Get(key);
				if (value != null)
				{
					return value;
				}

				// A null default is not stored, because Set ignores null, and null is returned.
				Set(key, defaultValue);

				return defaultValue;
			}
		}

		public static string Get(string key)
		{
			lock(locker)
			{
				try
				{
					ReadConf();
				}
				catch 
				{
				}

				if (prefs[key] != null)
				{
					return (string)prefs[key];
				}

				return null;
			}
		}

		public static void Remove(string key)
		{
			lock(locker)
			{
				if (prefs.Contains(key))
				{
					prefs.Remove(key);
					WriteConf();
				}
			}
		}
		public static void Set(string key, string value)
		{
			lock(locker)
			{
				if (value != null)
				{
					// The first successful Set stamps the creation time when the file did not
					// supply one.
					if (created.Equals(DateTime.MinValue))
					{
						created = DateTime.Now;
					}

					modified = DateTime.Now;
			
					prefs[key] = value;

					WriteConf();
				}
			}
		}

		private static void WriteConf()
		{
			lock(locker)
			{
				try 
				{
					if (created.Equals(DateTime.MinValue))
					{
						created = DateTime.Now;
					}
					XmlDocument xmlDoc = new XmlDocument();
					XmlElement preferences = xmlDoc.CreateElement("preferences");
					XmlAttribute dateCreated = xmlDoc.CreateAttribute("created");
					XmlAttribute dateModified = xmlDoc.CreateAttribute("modified");
					dateCreated.Value = created.ToString(DATE_FORMAT, DateTimeFormatInfo.InvariantInfo);
					dateModified.Value = modified.ToString(DATE_FORMAT, DateTimeFormatInfo.InvariantInfo);
					preferences.Attributes.Append(dateCreated);
					preferences.Attributes.Append(dateModified);
					// Entries are written in hashtable enumeration order, not insertion order.
					foreach (string key in prefs.Keys) 
					{
						XmlElement pref = xmlDoc.CreateElement("preference");
						string val = (string)prefs[key];
						XmlAttribute nameAttr = xmlDoc.CreateAttribute("name");
						nameAttr.Value = key;
						pref.Attributes.Append(nameAttr);
						XmlAttribute valueAttr = xmlDoc.CreateAttribute("value");
						valueAttr.Value = val;
						pref.Attributes.Append(valueAttr);
						preferences.AppendChild(pref);
					}
					xmlDoc.AppendChild(preferences);
					// Saving fires the watcher's Changed event, which reloads what was just
					// written.
					xmlDoc.Save(PREF_CONF);
					fileMod = new FileInfo(PREF_CONF).LastWriteTime;
				} 
				catch(Exception ex) 
				{ 
					Console.WriteLine("error writing conf: " + ex); 
				}
			}
		}

		private static void ReadConf()
		{
			lock(locker)
			{
				try 
				{
					XmlDocument xmlDoc = new XmlDocument();
					// Stops the loader from fetching external DTDs or entities.
					xmlDoc.XmlResolver = null;
					if (File.Exists(PREF_CONF))
					{
						xmlDoc.Load(PREF_CONF);
					}
					else
					{
						return;
					}  
					XmlElement preferences = xmlDoc.DocumentElement;
					// A missing attribute throws here and is caught. Because Clear runs only after
					// both dates parse, a bad header leaves the previous entries intact.
					created = DateTime.ParseExact(preferences.Attributes["created"].Value, DATE_FORMAT, DateTimeFormatInfo.InvariantInfo);
					modified = DateTime.ParseExact(preferences.Attributes["modified"].Value, DATE_FORMAT, DateTimeFormatInfo.InvariantInfo);
					prefs.Clear();
					foreach (XmlElement node in preferences) 
					{
						string key = node.Attributes["name"].Value; 
						string val = node.Attributes["value"].Value; 
						lock(locker)
						{
							prefs[key] = val; 
						}
					}
				} 
				catch (Exception ex) 
				{
					Console.WriteLine("Error reading prefs: " + ex);
				}
			}
		}
		private static void watch_Changed(object sender, FileSystemEventArgs e)
		{
			lock(locker)
			{
				ReadConf();
			}
		}
	}

}
