/*
 * Holds one network adapter's settings as plain properties that NICUtil fills from system tools
 * and reads when applying a configuration. String properties are trimmed on set, DNS keeps the
 * array reference it is given, and Equals compares every field except the MAC address.
 */
using System;
using System.Linq;

namespace Zaldenor.Common.Utils
{
	[Serializable]
	public class NIC
	{
		private bool dhcp;
		
		public bool DHCP { 
			get { return dhcp; }
			set { dhcp=value; }
		}

		private string gateway;

		/// <summary>
		/// Every string setter trims, so stored values carry no surrounding whitespace; null stays
		/// null.
		/// </summary>
		public string Gateway {
			get { return gateway;}
			set { gateway = value?.Trim(); }
		}
		
		private string adapterName;
		
		public string AdapterName
		{
			set { adapterName = value?.Trim(); }
			get { return adapterName; }
		}
		
		private string iPAddress;
		
		public string IPAddress
		{
			set { iPAddress = value?.Trim(); }
			get { return iPAddress; }
		}
		
		private string mACAddress;
		
		public string MACAddress
		{
			set { mACAddress = value?.Trim(); }
			get { return mACAddress; }
		}
		
		private string subnet;
		
		public string Subnet
		{
			set { subnet = value?.Trim(); }
			get { return subnet; }
		}
		
		private string[] dns;
		
		public string[] DNS
		{
			set { dns = value; }
			get { return dns; }
		}
		
		public override string ToString()
		{
			return this.GetType() + " : IP = " + IPAddress + "DHCP: " + dhcp + " Subnet = " + subnet + " Gateway = " + Gateway;
		}

		public override bool Equals(object obj)
		{
			if(obj is NIC)
			{
				try
				{
					NIC other = (NIC)obj;
					// A null AdapterName, Gateway, IPAddress or Subnet on the argument, or a null
					// DNS on either side, throws inside the try and the catch turns that into
					// false, so two NICs whose compared strings are both null are still unequal.
					return (other.AdapterName.Equals(this.AdapterName) && other.DHCP.Equals(this.DHCP) && Enumerable.SequenceEqual(other.DNS, this.DNS) && other.Gateway.Equals(this.Gateway) && other.IPAddress.Equals(this.IPAddress) && other.Subnet.Equals(this.Subnet));
				}
				catch	// Just eat it and ignore.
				{
				}
			}
			return false;
		}
	}
}
