/*
 * Connection extends the service's HostInfo with per-connection settings: watch folders and
 * extensions, window placement, user, preferred address, last proxy and an encrypted password. It
 * reads and writes them as an XML .apz file. Deserialize registers unknown-content handlers so
 * that files whose Addresses lack the service namespace are still read field by field. Serialize
 * and the watch-list edits share one lock, and Serialize temporarily blanks Validation when
 * RememberPassword is false. The ProductKey is uppercased on every load and save, and Password
 * uses that uppercased key, so an encrypted password written under one casing still decrypts.
 */
using SelsaNix.WebServiceCommunications.ZaldenorCenterClientService;
using System.Xml.Serialization;
using System;
using System.IO;
using System.Collections;
using System.Drawing;
using System.Xml;
using System.Text;
using Zaldenor.Crypt;

namespace SelsaNix.XmlUtils {
	/// <summary>
	/// This class is an xml serializable collection of HostInformation.  Each
	/// .apz file represents a connection.
	/// </summary>
	public partial class Connection : HostInfo {
		private String path;
		/// <summary>
		/// Computed once when the type is initialized, from the current user's domain, machine and
		/// user names. A value encrypted with it only decrypts for the same user on the same
		/// machine. Password uses it only as its last fallback.
		/// </summary>
		private static String passEnc=GetMachineInfo();
		
		/// <summary>
		/// If UserDomainName throws PlatformNotSupportedException, the domain part is left empty
		/// and the result contains two dots in a row.
		/// </summary>
		private static String GetMachineInfo(){
			String pass;
			try{
				pass = "zaldenor.client.enc." + Environment.UserDomainName + "." +
					Environment.MachineName + "." + Environment.UserName;
			}catch (PlatformNotSupportedException ex){
				Console.WriteLine("User must have a version of windows without a domain name: "+ex);
				pass="zaldenor.client.enc.." + Environment.MachineName + "." + Environment.UserName;
			}
			return pass;
		}

		/// <summary>
		/// Same scheme as GetMachineInfo, with the product key put in front, so each product gets a
		/// different key on the same machine.
		/// </summary>
		private static String GetPerProductMachineInfo(String pKey){
			String pass;
			try{
				pass = pKey+".zaldenor.client.enc." + Environment.UserDomainName + "." +
					Environment.MachineName + "." + Environment.UserName;
			}catch (PlatformNotSupportedException ex){
				Console.WriteLine("User must have a version of windows without a domain name: "+ex);
				pass= pKey+".zaldenor.client.enc.." + Environment.MachineName + "." + Environment.UserName;
			}
			return pass;
		}
		
		public String[] WatchDirectories{
			get{
				return this.watchDirs;
			}
			set{
				this.watchDirs=value;
			}
		}

		public String[] WatchExtensions{
			get{
				return this.watchExtensions;
			}
			set{
				watchExtensions=value;
			}
		}

		/// <summary>
		/// A new array one longer is built and the old one is left untouched, so anyone still
		/// holding the old array sees it unchanged. Duplicates are not checked, and watchDirs must
		/// already be non-null.
		/// </summary>
		public void AddWatchDirectory(String watch){
			lock(changeLocker){
				String[] watched = new String[watchDirs.Length+1];
				watched[watched.Length-1]=watch;
				System.Array.Copy(watchDirs, 0, watched, 0, watchDirs.Length);
				watchDirs=watched;
			}
		}

		public void RemoveWatchDirectory(String watch){
			lock(changeLocker){
				// ArrayList.Remove drops only the first equal entry, so with duplicates one copy
				// remains. If nothing matches, the result is an unchanged copy.
				ArrayList arr = new ArrayList(watchDirs);
				arr.Remove(watch);
				watchDirs= (String[])arr.ToArray(typeof(String));
			}
		}

		public void AddWatchExtension(String ext){
			lock(changeLocker){
				String[] exts = new String[watchExtensions.Length+1];
				exts[exts.Length-1]=ext;
				System.Array.Copy(watchExtensions, 0, exts, 0, watchExtensions.Length);
				watchExtensions=exts;
			}
		}

		public void RemoveWatchExtension(String ext){
			lock(changeLocker){
				ArrayList arr = new ArrayList(watchExtensions);
				arr.Remove(ext);
				watchExtensions= (String[])arr.ToArray(typeof(String));
			}
		}

		/// <summary>
		/// Writes to the path stored by Deserialize or Create.
		/// </summary>
		public void SerializeInstance(){
			Serialize(this, path);
		}

		public static void Serialize(Connection c, String path){
			String oldVerification;
			// The lock is held across blank, write and restore, so no other caller sees the blank
			// Validation or edits the watch lists mid-write.
			lock(c.changeLocker){
				oldVerification=c.Validation;
				// Example: with RememberPassword false and an encrypted Validation, the file gets
				// "" while memory keeps the encrypted value. A null Validation is written as it
				// is.
				if (!c.RememberPassword && oldVerification!=null){
					c.Validation="";					
				}
				try{
					// The key is uppercased in place before writing, so the file and the key used
					// by Password agree.
					c.ProductKey=c.ProductKey.ToUpper();
					XmlSerializer serialize = new XmlSerializer(typeof(Connection));
					using (TextWriter writer = new StreamWriter(path)){
						serialize.Serialize(writer, c);
					}
				}catch (Exception ex){
					Console.WriteLine("Error serializing apz: "+ex);
					// The exception is rethrown after logging, and the finally block still puts
					// the in-memory Validation back.
					throw;
				}finally{
					if (!c.RememberPassword && oldVerification!=null){
						c.Validation=oldVerification;
					}
				}
			}
		}

		public Connection ReloadConnectionInfoIntoNewInstance(){
			return Deserialize(path);
		}

		/// <summary>
		/// Read a Connection from path.
		/// </summary>
		/// <param name="path">The path to an apz file</param>
		public static Connection Deserialize(String path){
			// The handlers are attached to this serializer instance only, so old-style Address
			// elements are routed to serialize_UnknownElement.
			XmlSerializer serialize = new XmlSerializer(typeof(Connection));
			serialize.UnknownAttribute+=new XmlAttributeEventHandler(serialize_UnknownAttribute);
			serialize.UnknownNode+=new XmlNodeEventHandler(serialize_UnknownNode);
			serialize.UnknownElement+=new XmlElementEventHandler(serialize_UnknownElement);
			Connection conn;
			using (FileStream strm = new FileStream(path, FileMode.Open, 
			                       FileAccess.Read,FileShare.Read)){
				conn=(Connection)serialize.Deserialize(strm);
			}
			// This normalizes keys written in lower case by older files, so Password decrypts with
			// the same key that Serialize saves.
			conn.ProductKey=conn.ProductKey.ToUpper();
			// path is not in the XML, so it is kept here for SerializeInstance and
			// ReloadConnectionInfoIntoNewInstance.
			conn.path=path;
			return conn;
		}
		
		/// <summary>
		/// The element is written out as text and read back as an Address. Its children fail to
		/// match the serializer's namespace and arrive at addressSerializer_UnknownElement, which
		/// fills the fields. For example, Port with text 443 sets Port to 443.
		/// </summary>
		private static Address GetAddressFromXML(XmlElement elem){
			StringBuilder builder = new StringBuilder();
			StringWriter writer = new StringWriter(builder);
			elem.WriteTo(new XmlTextWriter(writer));
			XmlTextReader reader = new XmlTextReader(new StringReader(builder.ToString()));
			XmlSerializer addressSerializer = new XmlSerializer(typeof(Address));
			addressSerializer.UnknownElement+=new XmlElementEventHandler(addressSerializer_UnknownElement);
			return (Address)addressSerializer.Deserialize(reader);
		}

		private static void serialize_UnknownAttribute(object sender, XmlAttributeEventArgs e){
			Console.WriteLine("An unknown attribute was found in the Connection's .APZ file - ignoring it.");
		}

		private static void serialize_UnknownNode(object sender, XmlNodeEventArgs e){
			Console.WriteLine("An unknown node was found in the Connection's .APZ file - ignoring it.");
		}

		/// <summary>
		/// An .apz written before the web service namespace holds Addresses and the elements of an
		/// Address without it, so the serializer reports them here; they are read the old way.
		/// </summary>
		private static void serialize_UnknownElement(object sender, XmlElementEventArgs e){
			if (e.ObjectBeingDeserialized is Address){
				addressSerializer_UnknownElement(sender, e);
			}else if (e.Element.Name=="Addresses" && e.ObjectBeingDeserialized is Connection){
				ArrayList addresses = new ArrayList();
				foreach (XmlNode node in e.Element.ChildNodes){
					if (node is XmlElement){
						addresses.Add(GetAddressFromXML((XmlElement)node));
					}
				}
				((Connection)e.ObjectBeingDeserialized).Addresses=(Address[])addresses.ToArray(typeof(Address));
			}else{
				Console.WriteLine("An unknown element "+e.Element.Name+" was found in the Connection's .APZ file - ignoring it.");
			}
		}

		private static void addressSerializer_UnknownElement(object sender, XmlElementEventArgs e){
			// int.Parse throws on non-numeric text, which makes the whole deserialization fail.
			switch (e.Element.Name){
				case "Host":
					Console.WriteLine("Replacing host for  "+e.Element.InnerText);
					((Address)e.ObjectBeingDeserialized).Host=e.Element.InnerText;
					break;
				case "Port":
					Console.WriteLine("Replacing port for  "+e.Element.InnerText);
					((Address)e.ObjectBeingDeserialized).Port=int.Parse(e.Element.InnerText);
					break;
				case "SecurePort":
					Console.WriteLine("Replacing secure port for  "+e.Element.InnerText);
					((Address)e.ObjectBeingDeserialized).SecurePort=int.Parse(e.Element.InnerText);
					break;
				case "Priority":
					Console.WriteLine("Replacing priority for  "+e.Element.InnerText);
					((Address)e.ObjectBeingDeserialized).Priority=int.Parse(e.Element.InnerText);
					break;
				default:
					Console.WriteLine("An unknown element "+e.Element.Name+" was found in the Address element on Connection's.APZ file - ignoring it.");
					break;
			}
		}


		/// <summary>
		/// The information describing which folders to watch.
		/// </summary>
		private String[] watchDirs;
		private String[] watchExtensions;

		public String User;
		public Point WindowLocation;
		public Size WindowSize;
		public bool WindowMaximized;

		/// <summary>
		/// RememberPassword is never written, so it is false after every Deserialize, and Serialize
		/// blanks Validation unless a caller sets it.
		/// </summary>
		[XmlIgnore]
		public bool RememberPassword;
		
		private String validation;
		//"" = clear password
		//null = nothing
		//some-string = encrypted password
		
		private String lastAddressName;
		private int lastProxy;
		private Address permAddress;

		public Address PreferredAddress{
			get{
				return permAddress;
			}
			set{
				permAddress=value;
			}
		}
		public int LastProxy{
			get{
				return lastProxy;
			}
			set{
				this.lastProxy=value;
			}
		}
		public String LastAddressName{
			get{
				return lastAddressName;
			}
			set{
				lastAddressName=value;
			}
		}

		/// <summary>
		/// Validation is the serialized form of the password. Its lock is the same changeLocker
		/// that Serialize holds.
		/// </summary>
		public String Validation{
			get{
				lock(changeLocker){
					return validation;
				}
			}
			set{
				lock(changeLocker){
					validation=value;
					
				}
			}
		}
		
		/// <summary>
		/// A lock object that prevents the serialize and addwatchdir from interferring with eachother.
		/// </summary>
		private Object changeLocker = new Object();
		
		/// <summary>
		/// This configuration option is not serialized by C#!  Use with care.  You must deserialize
		/// and serialize in a locked context to manipulate it.
		/// This password is in clear text
		/// </summary>
		[XmlIgnore]
		public String Password{
			get{
				try{
					// A whitespace-only validation is treated as the empty password.
					if (Validation!=null && "".Equals(Validation.Trim())){
						return "";
					}else if (Validation!=null){
						try{
							// The current form uses the uppercased product key, matching the
							// setter.
							return new global::SelsaNix.Models.Password(ProductKey.ToUpper()).DecryptValidation(this.Validation);
						}catch (Exception ex1){
							Console.WriteLine("Validation is not in the current form, trying the older ones: "+ex1);
						}
						try{
							// Falls back to the older per-product machine key.
							return CryptDecrypt.DecryptAES(this.Validation, GetPerProductMachineInfo(ProductKey));
						}catch (Exception ex2){
							Console.WriteLine("Error reading validation, trying another validation: "+ex2);
							//is it encrypted useing a machine specific method
							String cryptPass = CryptDecrypt.DecryptAES(this.Validation, Connection.passEnc);
							// The setter stores the password again in the current form, but only
							// in memory until the next Serialize. An empty decrypted password is
							// ignored by the setter, so Validation stays as it was.
							this.Password=cryptPass;
							return cryptPass;
						}
					}else{
						return null;
					}
				}catch (Exception ex2){
					// Any failure, including the last fallback, ends here. The result is "", the
					// same value as a clear password.
					Console.WriteLine("Could not decrypt password, baddddd! "+ex2);
					return "";
				}
			}
			set{
				// Null or whitespace is ignored, so the previous Validation stays and the password
				// cannot be cleared through this setter.
				if (value!=null && !"".Equals(value.Trim())){
					Console.WriteLine("Set new validation for "+ProductKey);
					// The key as Serialize writes it, so the password reads back once saved.
					this.Validation=new global::SelsaNix.Models.Password(ProductKey.ToUpper()).EncryptPassword(value);
				}
			}
		}
		/// <summary>
		/// The path to the file which was used to construct this host
		/// information
		/// </summary>
		[XmlIgnore]
		public String Path{
			get{
				return this.path;
			}	
		}
		
		/// <summary>
		/// Create a host info given an host connection and a path
		/// </summary>
		/// <param name="info"></param>
		/// <param name="path"></param>
		/// <returns></returns>
		public static Connection Create(HostInfo info, String path){
			// HostInfo fields are copied one by one, and the Addresses array is shared rather than
			// copied. The watch lists stay null until they are assigned, which AddWatchDirectory
			// and AddWatchExtension need first.
			Connection c = new Connection();
			c.Addresses=info.Addresses;
			c.AppHandle=info.AppHandle;
			c.Application=info.Application;
			c.Name=info.Name;
			c.Offset=info.Offset;
			c.ProductKey=info.ProductKey;
			c.SplashDelay=info.SplashDelay;
			c.SystemAppId=info.SystemAppId;
			// Nothing is written to disk here; SerializeInstance uses this path later.
			c.path=path;
			return c;
		}
	}
}
