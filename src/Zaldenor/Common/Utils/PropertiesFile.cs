/*
 * Keeps string pairs in a Hashtable, read from and written to lines of the form key=value. Load
 * splits each line at its first '=', skips lines without one, lets later duplicates win and adds
 * to existing entries; Save rewrites the whole file in Hashtable key order.
 */
using System;
using System.Collections;
using System.IO;

namespace Zaldenor.Common.Utils
{
	public class PropertiesFile
	{
		private Hashtable props = new Hashtable();

		public PropertiesFile() : base()
		{	}
		
		public void Load(string path)
		{
			using (StreamReader sr = new StreamReader(path))
			{
				string line =null;
				while ((line = sr.ReadLine()) != null)
				{
					string[] parts = line.Split(new char[] { '=' }, 2);
					if(parts.Length < 2)
						continue;
					props[parts[0]] = parts[1];
				}
			}
		}

		public void Save(string path)
		{
			using (StreamWriter sw = new StreamWriter(path, false))
			{
				foreach(string key in props.Keys)
				{
					sw.WriteLine(key + "=" + props[key]);
				}
				
				sw.Close();
			}
		}
		
		public void Remose(string key)
		{
			props.Remove(key);
		}
		
		public string this[string key]
		{
			get
			{
				return (string)props[key];
			}
			set
			{
				props[key] = value;
			}
		}
	}
}
