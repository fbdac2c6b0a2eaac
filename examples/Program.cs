/*
 * Resolves a product key to a host, signs in, asks that host for a session and saves the files the
 * session exports until a timeout or Enter. Host info comes from LoadCachedConnection when a cache
 * loads with host info, and otherwise from two ClientApiClient lookups. The connection, now
 * holding the user's credentials, is serialized only after the session request succeeds. The
 * session's GuestID then keys a SubspaceManager whose export messages flow into a
 * GenericFileMessageReceiver, and the finally block releases the session however the listening
 * part ends.
 */
using System;
using System.IO;
using System.Threading;
using SelsaNix.Models;
using SelsaNix.SubspaceClient;
using SelsaNix.Utils;
using SelsaNix.WebServiceCommunications.ClientApi;
using SelsaNix.WebServiceCommunications.HostJson;
using Zaldenor.Common.SubspaceClient;
using KeyType = SelsaNix.SubspaceClient.KeyType;

namespace SelsaNix.Example
{
    /// <summary>
    /// Connects to an application as the client does: its host from the cache or the Center, a
    /// session at the host, and the files that the session exports over Subspace.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Supplies the Authenticator that SubspaceManager requires; its override adds no fields of
        /// its own to the post.
        /// </summary>
        private class ExampleAuthentication : SubspaceAuthentication
        {
            protected override void AddSpecialAuthentication(HttpPostWebRequest post)
            {
            }
        }

        public static int Main(string[] args)
        {
            // Exit code 2 means wrong usage, 1 a refused login, and 0 a session that ran and was
            // released.
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: Example.exe PRODUCT-KEY USER PASSWORD [SECONDS]");
                return 2;
            }
            string productKey = args[0];
            // When CENTER_API_URL is set, it is stored as the center.api.url preference before any
            // lookup below runs.
            string centerApi = Environment.GetEnvironmentVariable("CENTER_API_URL");
            if (centerApi != null)
                Preferences.Set("center.api.url", centerApi);

            // A missing or unreadable cache gives null, so a fresh Connection is used; a cache
            // whose expiry has passed loads with HostInfo null, which also leads into the lookup
            // below.
            Connection connection = Connection.LoadCachedConnection(productKey) ?? new Connection(true);
            if (connection.HostInfo == null)
            {
                // .Result blocks on each task, and a failed lookup surfaces as an
                // AggregateException that ends Main.
                connection.HostInfo = ClientApiClient.GetHostInfoForProductKey(productKey).Result;
                connection.HostInfo.Addresses = ClientApiClient.GetAddressesForProductKey(productKey).Result;
                // The sort uses Address's own comparison, and Addresses[0] below takes the first
                // entry; an empty array throws IndexOutOfRangeException there.
                Array.Sort(connection.HostInfo.Addresses);
                Console.WriteLine("Host info for " + productKey + " from the Center: " + connection.HostInfo.Name);
            }
            else
            {
                Console.WriteLine("Host info for " + productKey + " from the cache, until " + connection.CacheExpireTime);
            }
            Address address = connection.HostInfo.Addresses[0];
            // With RememberPassword true, Serialize keeps the password in the cache as an
            // encrypted Validation.
            connection.UserInfo = new UserInfo { User = args[1], Password = args[2], RememberPassword = true };

            Client host = Client.Instance;
            try
            {
                // Only UnauthorizedAccessException is caught here; any other failure propagates
                // out of Main.
                host.Authenticate(connection.UserInfo, address);
            }
            catch (UnauthorizedAccessException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            // The GuestID is used both as the Subspace key and to release the session at the end.
            GuestInfo guest = host.RequestProduct(productKey);
            Console.WriteLine("Session " + guest.GuestID + " is " + guest.State + " at " + guest.IP + ":" + guest.Port);
            // The cache is written only after the session is granted, so a refused login returns
            // before it is touched.
            connection.Serialize();

            try
            {
                // Keyed by the session's GuestID and pointed at the same host and port that were
                // used to authenticate.
                SubspaceManager subspace = new SubspaceManager(KeyType.CLIENT, KeyType.GUEST)
                {
                    KeyID = guest.GuestID,
                    HostAndPort = address.Host + ":" + address.Port,
                    Authenticator = new ExampleAuthentication()
                };
                GenericFileMessageReceiver receiver = new GenericFileMessageReceiver
                {
                    SaveTo = Path.Combine(Path.GetTempPath(), "selsanix-example"),
                    UseDefaultFileDialogForGroupExports = false
                };
                receiver.SubspaceFileReceived += (sender, file) => Console.WriteLine("Received " + file.FullPath);
                // Group exports skip the file dialog; each group is processed straight into its
                // own group-<id> folder under SaveTo.
                receiver.RequestForFileSaveLocationEvent += (sender, type, groupID, count) =>
                    receiver.ProcessQueue(groupID, Path.Combine(receiver.SaveTo, "group-" + groupID));
                receiver.FileExportEvent += (type, text) => Console.WriteLine(text);
                // All handlers are attached before Listen, so a message arriving right after
                // Listen already finds them.
                subspace.ExportMessageReceived += receiver.HandleMessage;
                subspace.Listen();

                Console.WriteLine("Saving the session's exports under " + receiver.SaveTo);
                // An optional fourth argument in seconds replaces the wait for Enter; for example,
                // 30 sleeps for 30 seconds. double.Parse throws on text that is not a number, and
                // the finally block still releases the session.
                if (args.Length > 3)
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(args[3])));
                else
                {
                    Console.WriteLine("Press Enter to end the session.");
                    Console.ReadLine();
                }
            }
            finally
            {
                // Runs on every path once the session was granted, including exceptions thrown
                // while setting up Subspace.
                host.ReleaseSession(guest.GuestID);
                Console.WriteLine("Session " + guest.GuestID + " released");
            }
            return 0;
        }
    }
}
