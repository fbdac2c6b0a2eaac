/*
 * Connects a client to a Subspace server over HTTP POST. It sends commands and files to the
 * transmission path, posts repeatedly to the relay station for incoming messages, and fetches
 * files by ID from the warp drive path. Listen starts a background thread that sends the version
 * once and then posts to the relay station; each successful post starts the next listen thread and
 * queues the JSON reply on ProcessThreadQueue. Processing threads call ProcessMessage, which
 * raises the Version, Print or Export event. Each request carries a key built from a KeyType name
 * and keyID, added both through the Authenticator and as a form field, and failed requests retry
 * after doubling delays.
 */
using System;
using System.Web;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;

using Zaldenor.Utils.Applications;
using SelsaNix.Utils;
using Zaldenor.Common.Utils;
using log4net;
using Newtonsoft.Json;

namespace SelsaNix.SubspaceClient {
	/// <summary>
	/// Subspace Manager that talks to Subspace. 
	/// 
	/// The calling application has to
	///		set hostAndPort
	///		register the eventhandlers for getting messages back
	///		call Listen
	/// </summary>
	public class SubspaceManager	{
		// MEMBERS
		public event SubspaceMessageEventHandler		PrintMessageReceived;
		public event SubspaceMessageEventHandler		ExportMessageReceived;
		public event SubspaceMessageEventHandler		VersionMessageReceived;
		private string						hostAndPort="10.173.212.1:30006";
		/// <summary>
		/// Set after the first listen thread's SendVersion succeeds, so later listen threads of
		/// this instance skip sending the version.
		/// </summary>
		private bool versionSent = false;
		private bool	allowBadSSL = true;
		public IWebProxy proxy=null;
		private string						protocol="http";
		private static readonly ILog log = LogManager.GetLogger(typeof(SubspaceManager));
		private const String SubspaceVersion = "1.0";
		private const string transmissionPath = "/Subspace/Transmission";
		private const string relayStationPath = "/Subspace/RelayStation";
		private const string warpDrivePath = "/Subspace/WarpDrive";
		private KeyType transmitKey;
		private KeyType listenKey=KeyType.CLIENT;
		private string keyID;
		internal const string KeyParamName = "Key";
        /// <summary>
        /// Must be set before Listen or any send or download, because every request calls it to add
        /// its headers.
        /// </summary>
        private SubspaceAuthentication authenticator;

        public IWebProxy Proxy
        {
            get { return proxy; }
            set { proxy = value; }
        }

		public bool AllowBadSSL {
			get {
				return allowBadSSL;
			}
			set {
				allowBadSSL = value;
				// The certificate check is the process's own, so it follows the last value set.
				ServicePointManager.ServerCertificateValidationCallback -= CertificatePolicy.ValidateServerRequest;
				// Removing first and adding only when true leaves the handler registered at most
				// once, whatever the previous value was.
				if (allowBadSSL) {
					ServicePointManager.ServerCertificateValidationCallback += CertificatePolicy.ValidateServerRequest;
				}
			}
		}


		public String HostAndPort {
			get {
				return hostAndPort;
			}
			set {
				hostAndPort = value;
			}
		}

		public string Protocol {
			get {
				return protocol;
			}
			set {
				protocol = value;
			}
		}

		public SubspaceAuthentication Authenticator
		{
			get
			{
				return authenticator;
			}
			set
			{
				authenticator = value;
			}
		}

		public string KeyID
		{
			get
			{
				return keyID;
			}
			set
			{
				keyID = value;
			}
		}

		// CONSTRUCTOR
		
		public SubspaceManager(KeyType listenKey, KeyType transmitKey) {
			this.listenKey = listenKey;
			this.transmitKey = transmitKey;
			// allowBadSSL starts true, so each new instance registers the handler; removing it
			// first keeps repeated construction from stacking copies.
			if (allowBadSSL) {
				log.Debug("Setting the CertificatePolicy to Zaldenor.CertificatePolicy");
				ServicePointManager.ServerCertificateValidationCallback -= CertificatePolicy.ValidateServerRequest;
				ServicePointManager.ServerCertificateValidationCallback += CertificatePolicy.ValidateServerRequest;
			}
			ServicePointManager.DefaultConnectionLimit = 20;
			// The event is static, so each constructed manager adds its own ProcessMessage and
			// every queued response is dispatched to all of them.
			ProcessThreadQueue.ResponseReceivedEvent += ProcessMessage;
			// With the limit of 20 set just above, this caps processing threads at 5.
			ProcessThreadQueue.MaxConcurrentThreads = (ServicePointManager.DefaultConnectionLimit / 4);
		}


		// METHODS
		/// <summary>
		/// Tries the highest security protocol first and backs off until it finds one.  
		/// 
		/// Basically .Net by default only uses TLS (not TLS 1.1/1.2) but if we force 1.2 then it breaks, so we opt for ready availability.
		/// </summary>
		public void ChooseSslProtocol()
		{
			Array protocols = Enum.GetValues(typeof(SecurityProtocolType));
			// Enum.GetValues returns values in ascending numeric order, so reversing the array
			// makes the loop try the largest protocol value first.
			Array.Reverse(protocols);
			foreach (SecurityProtocolType protocol in protocols)
			{
				log.Debug("Choosing SSL Protocol for Subspace");
				try
				{
					ServicePointManager.SecurityProtocol = protocol;
					// Any completed request proves the handshake worked; the response is closed at
					// once to free the connection.
					WebRequest.Create(ServerURL)
						.GetResponse().Close();
					log.Info(String.Format("Got response from Subspace with {0}", protocol));
					return;
				}
				catch (WebException e)
				{
					log.Debug("Exception while choosing Ssl Protocol", e);
					// Without a response no reply arrived, so the next protocol is tried; with
					// one, the server did answer over this protocol, which is kept.
					if (e.Response == null)
					{
						log.Info(String.Format("{0} did not work, trying next lower protocol", protocol));
					}
					else
					{
						e.Response.Close();
						log.Info(String.Format("Got a response from Subspace with {0} protocol", protocol));
						return;
					}
				}
				catch (Exception e)
				{
					// Other exceptions are logged and the loop likewise moves on to the next
					// protocol.
					log.Error("Caught non-WebException trying to establish communication with Subspace", e);
				}
			}
			// When none succeed, SecurityProtocol stays at the last value tried.
			log.Warn("No SSL protocols worked trying to talk to Subspace!");
		}

		/// <summary>
		/// Tells Subspace Manager to listen on the relaystation
		/// </summary>
		public void Listen() {
			StartListenThread();
		}

		private void StartListenThread() {
			// Listen on background thread so it doesn't prevent process from exiting
			Thread relayThread = new Thread(ListenThread);
			relayThread.IsBackground = true;
			relayThread.SetApartmentState(ApartmentState.STA);
			relayThread.Start();
		}

		
		/// <summary>
		/// Returns the open warp drive response, which the caller owns and must close; any
		/// exception is logged and the post is retried until it succeeds.
		/// </summary>
		public HttpWebResponse DownloadFile(string warpID) {
			bool	downloaded=false;
			long	sleepTime=1000;

			while (!downloaded) {
				try {
                    HttpPostWebRequest post = new HttpPostWebRequest();
					List<PostItem>	postItems=new List<PostItem>();
					string listenKey = ComposeListenKey();
					this.authenticator.AddAuthentication(post, listenKey);
					AddProxy(post);
					// The key goes both into the header set by the authenticator and into the form
					// fields.
					postItems.Add(new SimplePostItem(SubspaceManager.KeyParamName, listenKey));				
					postItems.Add(new SimplePostItem("WarpID", warpID));				

					log.Info("Downloading "+ServerURL+warpDrivePath+" with warpid  "+warpID);
					HttpWebResponse	response=post.PostData(ServerURL+warpDrivePath, false , postItems);
					return response;
					
				} catch (Exception ex) {
					// Fatal failure like inability to connect to Subspace
					log.Error("Error while retrieving file  "+warpID, ex);
					// So easy to fill logs, add Sleep to avoid
					sleepTime+=sleepTime;
					// Doubling from 1000 ms gives waits of 2, 4, 8, 16, 32, 64 and 128 s; the next
					// value, 256 s, is capped to 150 s for every later retry.
					if (sleepTime>150000L) {
						sleepTime=150000L;
					}
					Thread.Sleep(TimeSpan.FromMilliseconds(sleepTime));
				}
			}
			return null;
		}

		private void AddProxy(HttpPostWebRequest post)
		{
			if (proxy != null)
			{
				post.Proxy = proxy;
			}			
		}

		/// <summary>
		/// Posts a Value such as {"Command":"Version","Version":"1.0"} and retries with the same
		/// capped doubling wait until one post succeeds.
		/// </summary>
		private void SendVersion()
		{
			bool transmitted = false;
			long sleepTime = 1000;

			while (!transmitted)
			{
				try
				{
					HttpPostWebRequest post = new HttpPostWebRequest();
					AddProxy(post);
					List<PostItem> postItems = new List<PostItem>();
					string transmitKey = ComposeTransmitKey();
					this.authenticator.AddAuthentication(post, transmitKey);
					postItems.Add(new SimplePostItem(SubspaceManager.KeyParamName, transmitKey));

					Dictionary<string, string> versionJson = new Dictionary<string, string>();
					versionJson.Add("Command", Commands.Version.ToString());
					versionJson.Add(Commands.Version.ToString(), SubspaceVersion);
					postItems.Add(new SimplePostItem("Value", JsonConvert.SerializeObject(versionJson)));	
					// Only success matters here, so the response is closed unread.
					post.PostData(ServerURL + transmissionPath, false, postItems).Close();
					transmitted = true;
				}				
				catch (Exception e)
				{
					// Fatal failure like inability to connect to Subspace
					log.Error("Error while listening to " + ServerURL, e);
					// So easy to fill logs, add Sleep to avoid
					sleepTime += sleepTime;
					if (sleepTime > 150000L)
					{
						sleepTime = 150000L;
					}
					Thread.Sleep(TimeSpan.FromMilliseconds(sleepTime));
				}			
			}
		}

		/// <summary>
		/// Each listen thread keeps posting until one relay-station post succeeds, then ends, so
		/// one call to Listen keeps a single chain of polls going.
		/// </summary>
		private void ListenThread() {

			if (!versionSent)
			{
				// SendVersion blocks until it succeeds, so no relay-station post happens before
				// the version has been sent.
				SendVersion();
				versionSent = true;
			}
			long	sleepTime=1000;
			bool	received=false;

			while (!received) {
				try {
					HttpPostWebRequest post=new HttpPostWebRequest();
					AddProxy(post);
					List<PostItem>	postItems=new List<PostItem>();
					string listenKey = ComposeListenKey();
					this.authenticator.AddAuthentication(post, listenKey);
					postItems.Add(new SimplePostItem(SubspaceManager.KeyParamName, listenKey));				

					String	json;
					// Disposing the response after reading releases the connection before the next
					// listen thread posts.
					using (HttpWebResponse	response=post.PostData(ServerURL+relayStationPath, false , postItems)) {
						Stream	stream=response.GetResponseStream();
						StreamReader	reader=new StreamReader(stream);
						json=reader.ReadToEnd();					
						stream.Close();
					}
					
					log.Info("Response "+json);

					// Recursive to get next listen going
					StartListenThread();

					// This allows continued listening before processing an increasingly long queue of responses
					ProcessThreadQueue.AddResponse(json);
					
					// Ends the loop and this thread; a failure before this point sleeps with the
					// doubling wait and repeats the post.
					received=true;
					
				} catch (Exception ex) {
					// Fatal failure like inability to connect to Subspace
					log.Error("Error while listening to "+ServerURL+relayStationPath, ex);
					// So easy to fill logs, add Sleep to avoid
					sleepTime+=sleepTime;
					if (sleepTime>150000L) {
						sleepTime=150000L;
					}
					Thread.Sleep(TimeSpan.FromMilliseconds(sleepTime));
				}
			}
		}

		/// <summary>
		/// Sends a file
		/// </summary>
		/// <param name="path"></param>
		public void SendFile(string path, FileEventType eventType, string groupID, string relativePath) {
			// Builds one transmission: Command from eventType, a fresh WarpID, optional
			// RelativePath and GroupID, and, when path is given, Filename, Bytes, a CRC32 of the
			// whole file and the file itself as a post item given the same WarpID.
			bool	transmitted=false;
			long	sleepTime=1000;

			log.Info("Going to send path "+path+ " and relative path "+relativePath);

			while (!transmitted) {
				try {
					HttpPostWebRequest post=new HttpPostWebRequest();
					List<PostItem>	postItems=new List<PostItem>();
					string transmitKey = ComposeTransmitKey();
					this.authenticator.AddAuthentication(post, transmitKey);
					AddProxy(post);
					postItems.Add(new SimplePostItem(SubspaceManager.KeyParamName, transmitKey));

					Dictionary<string, object> json = new Dictionary<string, object>();
					// Default and ChoosePrinter both map to Print; Group matches no case, so no
					// Command key is added for it.
					switch (eventType) {
						case FileEventType.RegularExport:
							json.Add("Command", Commands.Export.ToString());
							break;
						case FileEventType.ChoosePrinter:
							json.Add("Command", Commands.Print.ToString());
							break;
                        case FileEventType.Default:
                            json.Add("Command", Commands.Print.ToString());
                            break;
                    }
					json.Add("Type", eventType.ToString());
					var guid = Guid.NewGuid().ToString();
					json.Add("WarpID", guid);

					if (relativePath != null) {
                        json.Add("RelativePath", relativePath);
                    }

					if(groupID != null)
                    {
						json.Add("GroupID", groupID);
                    }

					//have to attach a file
					if (path != null) {
						json.Add("Filename", Path.GetFileName(path));
						FileInfo fileInfo=new FileInfo(path);
						json.Add("Bytes", fileInfo.Length);
						// FileShare.ReadWrite allows opening a file another process holds open for
						// writing; the stream reads in 1 MiB blocks while the checksum runs over
						// it.
						using (Stream	fileData=new BufferedStream(new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), 1048576)) {
							Crc32 crc32 = new Crc32();

							crc32.ComputeHash(fileData);
							uint crc32Result = crc32.CrcValue;
							log.Info("Got CRC32 " + crc32Result + " for " + path);
							json.Add("CRC32", crc32Result);
						}

						FilePostItem	item=new FilePostItem(path, guid);

						postItems.Add(item);						
					} else {
						// With no path, Placeholder marks an entry without file data, which is how
						// SendGroupOfFiles sends paths that are not existing files.
						json.Add("Placeholder", true);
					}

					// RelativePath is built with this separator, a backslash on Windows and a
					// slash on Unix.
					json.Add("PathSeparator", Path.DirectorySeparatorChar);

					log.Info("JSON:"+JsonConvert.SerializeObject(json));

					postItems.Add(new SimplePostItem("Value", JsonConvert.SerializeObject(json)));	
					post.PostData( ServerURL+transmissionPath, true, postItems).Close();
					
					transmitted=true;
				} catch (IOException e) {
					// Just log the rest and continue on
					log.Error("IO error, ignoring and moving on ", e);
					// An IOException ends the method with no retry, unlike every other exception,
					// which loops with the doubling wait.
					break;
				} catch (Exception e) {
					// Fatal failure like inability to connect to Subspace
					log.Error("Error while listening to "+ServerURL, e);
					// So easy to fill logs, add Sleep to avoid
					sleepTime+=sleepTime;
					if (sleepTime>150000L) {
						sleepTime=150000L;
					}
					Thread.Sleep(TimeSpan.FromMilliseconds(sleepTime));
				}
			}
		}

		/// <summary>
		/// Sends a group header with a new GroupID and FileCount, retried until it succeeds, then
		/// sends each entry through SendFile with that GroupID, so the header always goes out
		/// before its files.
		/// </summary>
		public void SendGroupOfFiles(string[] files, string rootPath)
		{
			bool transmitted = false;
			long sleepTime = 1000;

			log.Info("Going to send group of files "+files.Length);

			var groupID = Guid.NewGuid().ToString();

			while (!transmitted)
			{
				try
				{
					HttpPostWebRequest post = new HttpPostWebRequest();
					List<PostItem> postItems = new List<PostItem>();
					string transmitKey = ComposeTransmitKey();
					this.authenticator.AddAuthentication(post, transmitKey);
					postItems.Add(new SimplePostItem(SubspaceManager.KeyParamName, transmitKey));
					AddProxy(post);

					Dictionary<string, object> json = new Dictionary<string, object>();

					json.Add("Command", Commands.Export.ToString());
					json.Add("Type", FileEventType.Group.ToString());
					json.Add("GroupID", groupID);
					json.Add("FileCount", files.Length);


					log.Info("JSON:" + JsonConvert.SerializeObject(json));

					postItems.Add(new SimplePostItem("Value", JsonConvert.SerializeObject(json)));
					post.PostData(ServerURL + transmissionPath, false, postItems).Close();

					transmitted = true;
				}
				catch (Exception e)
				{
					// Fatal failure like inability to connect to Subspace
					log.Error("Error while listening to " + ServerURL, e);
					// So easy to fill logs, add Sleep to avoid
					sleepTime += sleepTime;
					if (sleepTime > 150000L)
					{
						sleepTime = 150000L;
					}
					Thread.Sleep(TimeSpan.FromMilliseconds(sleepTime));
				}
			}
			for (int i = 0; i < files.Length; i++) {
				var file = files[i];
				log.Info("Going to send file " + (i+1) + " of " + files.Length + " with name " + file + " in group "+ groupID);
				// Replace removes every occurrence of rootPath. Example: rootPath C:\out and file
				// C:\out\a\b.txt give C:\out\a, then \a, then a once leading separators are
				// stripped. A path that is not an existing file, such as C:\out\a\c, gives a\c and
				// is sent as a placeholder.
				var relativePath = file.Replace(rootPath,"");
				if (File.Exists(file))
				{
					relativePath = Path.GetDirectoryName(file).Replace(rootPath,"");
				}
				else
				{
					file = null;
				}
                while (relativePath.StartsWith(Path.DirectorySeparatorChar.ToString()))
				{
					relativePath = relativePath.Remove(0,1);
				}
				// An IOException inside SendFile skips only this entry and the loop continues;
				// other failures keep retrying there before the next entry starts.
				SendFile(file, FileEventType.RegularExport, groupID, relativePath);

			}

		}

		public void SendFile(string path) {
			SendFile(path, FileEventType.RegularExport, null, null);
		}

		/// <summary>
		/// Runs on a ProcessThreadQueue thread, so the events below are raised on that background
		/// thread.
		/// </summary>
		private void ProcessMessage(string message) {
			try {
				Dictionary<string,string> values=JsonConvert.DeserializeObject<Dictionary<string, string>>(message);
				
				// Enum.Parse is case-sensitive. A missing Command key or an unknown name throws
				// and is logged below, while a numeric string such as "7" parses and reaches the
				// default branch.
				Commands command = (Commands)Enum.Parse(typeof(Commands),values["Command"]);
				
				switch (command) {
					case Commands.Version:
						if (VersionMessageReceived != null) {
							VersionMessageReceived(this, new SubspaceEventParameters(values));
						}
						break;
					case Commands.Print:
						if (PrintMessageReceived != null) {
							PrintMessageReceived(this, new SubspaceEventParameters(values));
						}
						break;
					case Commands.Export:
						if (ExportMessageReceived != null) {
							ExportMessageReceived(this, new SubspaceEventParameters(values));
						}
						break;
					default:
						log.Error("Unknown command for "+message);
						break;
				}
			}
			catch (Exception e) {
				log.Error("Exception processing message "+message, e);
			}
		}

		private string ServerURL {
			get {
				return protocol+"://"+hostAndPort;
			}
		}

		/// <summary>
		/// Uses the enum name, so transmitKey GUEST and keyID abc give GUEST:abc.
		/// </summary>
		private String ComposeTransmitKey() {
			return transmitKey + ":"+ keyID;
		}

		private String ComposeListenKey() {
			return listenKey + ":"+ keyID;
		}
	}
}
