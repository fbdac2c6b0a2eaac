/*
 * Parses and compares version strings of two kinds: four-part Major.Minor.Build.Release, and
 * three-part Major.Minor.Patch, which sets isSemanticVersion. Comparisons go field by field from
 * Major down and only order versions of the same kind; across kinds, <, > and == all return false.
 * == and != accept nulls, while < and > need both operands non-null.
 */
using System;
using System.Text.RegularExpressions;

namespace Zaldenor.Common.Utils
{
	public class ZaldenorVersion
	{
		/// <summary>
		/// Set only by the three-part parse; a version built with the public constructor counts as
		/// four-part.
		/// </summary>
		private bool isSemanticVersion;

		public int Major { get; set; }

		public int Minor { get; set; }

		public int? Patch { get; set; }

		public int Build { get; set; }

		public int Release { get; set; }
		
		public static ZaldenorVersion GetVersion(string ver)
		{
			Regex p4 = new Regex(@"^([0-9]+)\.([0-9]+)\.([0-9]+)\.([0-9]+)$");
			Regex p3 = new Regex(@"^([0-9]+)\.([0-9]+)\.([0-9]+)$");
			
			Match m4 = p4.Match(ver.Trim());
			Match m3 = p3.Match(ver.Trim());
			
			if(m4.Success)
			{
				return new ZaldenorVersion
				{
					Major = int.Parse(m4.Result("$1")),
					Minor = int.Parse(m4.Result("$2")),
					Build= int.Parse(m4.Result("$3")),
					Release = int.Parse(m4.Result("$4")),
					Patch = null
				};
			}
			else if(m3.Success)
			{
				return new ZaldenorVersion
				{
					Major = int.Parse(m3.Result("$1")),
					Minor = int.Parse(m3.Result("$2")),
					Patch = int.Parse(m3.Result("$3")),
					isSemanticVersion = true
				};
			}
			else
				return null;
		}

		public static bool operator > (ZaldenorVersion a, ZaldenorVersion b)
		{
			if(a.isSemanticVersion && b.isSemanticVersion)
			{
				// The first differing field decides: 1.3.0 > 1.2.9 because Minor 3 beats 2, and
				// equal versions give false.
				if(a.Major > b.Major)
					return true;
				else if((a.Major == b.Major) && (a.Minor > b.Minor))
					return true;
				else if((a.Major == b.Major) && (a.Minor == b.Minor) && (a.Patch > b.Patch))
					return true;
				else
					return false;
			}
			else if(a.isSemanticVersion && !b.isSemanticVersion)
				return false;
			else if(!a.isSemanticVersion && b.isSemanticVersion)
				return false;
			else
			{
				if(a.Major > b.Major)
					return true;
				else if((a.Major == b.Major) && (a.Minor > b.Minor))
					return true;
				else if ((a.Major == b.Major) && (a.Minor == b.Minor) && (a.Build > b.Build))
					return true;
				else if ((a.Major == b.Major) && (a.Minor == b.Minor) && (a.Build == b.Build) && (a.Release > b.Release))
					return true;
				else
					return false;
			}
		}
		
		public static bool operator < (ZaldenorVersion a, ZaldenorVersion b)
		{
			if(a.isSemanticVersion && b.isSemanticVersion)
			{
				if(a.Major < b.Major)
					return true;
				else if((a.Major == b.Major) && (a.Minor < b.Minor))
					return true;
				else if((a.Major == b.Major) && (a.Minor == b.Minor) && (a.Patch < b.Patch))
					return true;
				else
					return false;
			}
			else if(a.isSemanticVersion && !b.isSemanticVersion)
				return false;
			else if(!a.isSemanticVersion && b.isSemanticVersion)
				return false;
			else
			{
				if(a.Major < b.Major)
					return true;
				else if((a.Major == b.Major) && (a.Minor < b.Minor))
					return true;
				else if ((a.Major == b.Major) && (a.Minor == b.Minor) && (a.Build < b.Build))
					return true;
				else if ((a.Major == b.Major) && (a.Minor == b.Minor) && (a.Build == b.Build) && (a.Release < b.Release))
					return true;
				else
					return false;
			}
		}
		
		public static bool operator == (ZaldenorVersion a, ZaldenorVersion b)
		{
			if((object)a == null && (object)b != null)
				return false;
			else if((object)a != null && (object)b == null)
				return false;
			else if((object)a == null && (object)b == null)
				return true;

			// Mixed kinds are never equal, even when their shared fields match.
			if(a.isSemanticVersion && !b.isSemanticVersion)
				return false;
			else if(!a.isSemanticVersion && b.isSemanticVersion)
				return false;
			
			if(a.isSemanticVersion && b.isSemanticVersion)
			{
				if((a.Major == b.Major) && (a.Minor == b.Minor) && (a.Patch == b.Patch))
					return true;
				else
					return false;
			}
			else
			{
				if((a.Major == b.Major) && (a.Minor == b.Minor) && (a.Build == b.Build) && (a.Release == b.Release))
					return true;
				else
					return false;
			}
		}
		
		public static bool operator != (ZaldenorVersion a, ZaldenorVersion b)
		{
			return !(a==b);
		}
		
		/// <summary>
		/// Leading zeros are not kept, so a version parsed from "01.2.3" prints as "1.2.3".
		/// </summary>
		public override string ToString()
		{
			if(isSemanticVersion)
				return Major + "." + Minor + "." + Patch;
			else
				return Major + "." + Minor + "." + Build + "." + Release;
		}
	}
}
