/*
 * Drives two SubspaceManager instances against the relay at Stubs.Url. One listens on the CLIENT
 * key type and sends to GUEST, and the other does the reverse. The tests check that messages and
 * files sent by the guest reach the client's events or a GenericFileMessageReceiver fed by them.
 * Each test instance gets a fresh key id and a fresh temporary folder: the constructor creates the
 * folder and Dispose deletes it with its contents. Handlers add only messages whose file names
 * carry keyId to BlockingCollections. Assertions then wait on those collections with TryTake,
 * bounded by Wait.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using Newtonsoft.Json;
using SelsaNix.SubspaceClient;
using Zaldenor.Common.SubspaceClient;
using Zaldenor.Utils.Applications;
using Xunit;
using FileEventType = SelsaNix.SubspaceClient.FileEventType;
using KeyType = SelsaNix.SubspaceClient.KeyType;

namespace SelsaNix.Tests
{
    /// <summary>
    /// The caller's part of Subspace authentication: a header of its own beside the key.
    /// </summary>
    internal class TestAuthentication : SubspaceAuthentication
    {
        protected override void AddSpecialAuthentication(HttpPostWebRequest post)
        {
            post.Headers.Add("X-Client", "tests");
        }
    }

    // Messages and files between a client-side and a guest-side SubspaceManager through the relay
    // stand-in. Every manager of a process hears every message that any of them receives, so each
    // case waits for its own.
    public class SubspaceTests : IDisposable
    {
        /// <summary>
        /// Upper bound for every TryTake below, so a case whose message never arrives fails after
        /// ten seconds instead of hanging.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        /// <summary>
        /// xUnit builds a new instance for each case, so every case has its own key and its own
        /// file names to filter on.
        /// </summary>
        private readonly string keyId = Guid.NewGuid().ToString("N");
        private readonly string folder = Path.Combine(Path.GetTempPath(), "subspace-" + Guid.NewGuid().ToString("N"));
        private readonly SubspaceManager client;
        private readonly SubspaceManager guest;

        public SubspaceTests()
        {
            Directory.CreateDirectory(folder);
            // The two managers mirror each other's key types, so whatever the guest transmits is
            // what the client listens for.
            client = NewManager(KeyType.CLIENT, KeyType.GUEST);
            guest = NewManager(KeyType.GUEST, KeyType.CLIENT);
        }

        public void Dispose()
        {
            // The recursive delete also removes the received, chosen and group subfolders the
            // cases create, after every case.
            Directory.Delete(folder, true);
        }

        private SubspaceManager NewManager(KeyType listen, KeyType transmit)
        {
            // Both managers share keyId and the relay address, which is how they meet. HostAndPort
            // is host and port joined by a colon, without a scheme.
            return new SubspaceManager(listen, transmit)
            {
                KeyID = keyId,
                HostAndPort = Stubs.Url.Host + ":" + Stubs.Url.Port,
                Authenticator = new TestAuthentication()
            };
        }

        private string NewFile(string relativePath, string text)
        {
            string path = Path.Combine(folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        private GenericFileMessageReceiver NewReceiver()
        {
            // SaveTo lies inside the test folder, so Dispose removes what is received. With
            // UseDefaultFileDialogForGroupExports off, the group case expects the save location to
            // be asked for through RequestForFileSaveLocationEvent.
            GenericFileMessageReceiver receiver = new GenericFileMessageReceiver
            {
                SaveTo = Path.Combine(folder, "received"),
                UseDefaultFileDialogForGroupExports = false
            };
            // Only the client manager feeds this receiver, so it handles the exports the guest
            // sends.
            client.ExportMessageReceived += receiver.HandleMessage;
            return receiver;
        }

        [Fact]
        public void MessagesSentByOneManagerArriveThroughTheOthersEvents()
        {
            var versions = new BlockingCollection<string>();
            var prints = new BlockingCollection<Dictionary<string, string>>();
            var exports = new BlockingCollection<Dictionary<string, string>>();
            // The test sends no version message itself; it expects one carrying Version 1.0 to
            // reach the client once both managers listen.
            client.VersionMessageReceived += (manager, e) => versions.Add(e.Json["Version"]);
            // The name check keeps messages from other cases and other managers in the process out
            // of this collection.
            client.PrintMessageReceived += (manager, e) => { if (e.Json["Filename"] == "print-" + keyId + ".txt") prints.Add(e.Json); };
            client.ExportMessageReceived += (manager, e) => { if (e.Json.ContainsKey("Filename") && e.Json["Filename"] == "export-" + keyId + ".txt") exports.Add(e.Json); };
            client.ChooseSslProtocol();
            client.Listen();
            guest.Listen();

            // The overload given FileEventType.Default arrives as a print message with Type
            // Default. The one-argument overload on the next line arrives as an export with Type
            // RegularExport.
            guest.SendFile(NewFile("print-" + keyId + ".txt", "to the printer"), FileEventType.Default, null, null);
            guest.SendFile(NewFile("export-" + keyId + ".txt", "exported"));

            Assert.True(versions.TryTake(out string version, Wait));
            Assert.Equal("1.0", version);
            Assert.True(prints.TryTake(out Dictionary<string, string> print, Wait));
            Assert.Equal("Default", print["Type"]);
            // Bytes is the file length: "to the printer" is 14 ASCII characters.
            Assert.Equal("14", print["Bytes"]);
            // The message carries only a WarpID; the content is fetched from the relay separately
            // and must match what was written.
            using (HttpWebResponse download = client.DownloadFile(print["WarpID"]))
                Assert.Equal("to the printer", new StreamReader(download.GetResponseStream()).ReadToEnd());
            Assert.True(exports.TryTake(out Dictionary<string, string> export, Wait));
            Assert.Equal("RegularExport", export["Type"]);
        }

        [Fact]
        public void CertificateCheckFollowsAllowBadSSL()
        {
            // AllowBadSSL acts on the process-wide ServicePointManager callback. The test reads
            // that callback back: null when false, and one that accepts a chain error when true.
            client.AllowBadSSL = false;
            Assert.Null(ServicePointManager.ServerCertificateValidationCallback);

            client.AllowBadSSL = true;
            Assert.True(ServicePointManager.ServerCertificateValidationCallback(client, null, null, SslPolicyErrors.RemoteCertificateChainErrors));
        }

        [Fact]
        public void ExportedFileIsReceivedWithTheSameBytes()
        {
            GenericFileMessageReceiver receiver = NewReceiver();
            var received = new BlockingCollection<SubspaceFile>();
            var started = new BlockingCollection<string>();
            string name = "report-" + keyId + ".txt";
            receiver.SubspaceFileReceived += (sender, file) => { if (Path.GetFileName(file.FullPath) == name) received.Add(file); };
            // FileExportEvent announces the start of a download with text naming the file, which
            // the last assertion checks.
            receiver.FileExportEvent += (type, text) => { if (text.Contains(name)) started.Add(text); };
            client.Listen();

            guest.SendFile(NewFile(name, "quarterly figures\n"));

            Assert.True(received.TryTake(out SubspaceFile file, Wait));
            Assert.Equal("quarterly figures\n", File.ReadAllText(file.FullPath));
            Assert.Equal(Zaldenor.Common.SubspaceClient.FileEventType.RegularExport, file.ExportType);
            // Two GetDirectoryName calls lead back to SaveTo. The file therefore lands in a
            // subfolder of SaveTo, which the CRC case shows is named by WarpID.
            Assert.Equal(Path.Combine(folder, "received"), Path.GetDirectoryName(Path.GetDirectoryName(file.FullPath)));
            // Take has no timeout; the start notice is expected to have fired by the time the file
            // is reported.
            Assert.Equal("Receiving file " + name, started.Take());
        }

        [Fact]
        public void GroupExportArrivesInTheFolderChosenLater()
        {
            GenericFileMessageReceiver receiver = NewReceiver();
            var requests = new BlockingCollection<string>();
            var done = new BlockingCollection<string>();
            // A count of 3 matches this case's two files plus the empty folder. The groupID raised
            // here is what ProcessQueue needs later.
            receiver.RequestForFileSaveLocationEvent += (sender, type, groupID, count) => { if (count == 3) requests.Add(groupID); };
            receiver.FileExportEvent += (type, text) => { if (type == Zaldenor.Common.SubspaceClient.FileEventType.Group && text.StartsWith("3 files")) done.Add(text); };
            string root = Path.Combine(folder, "group");
            // A directory can be part of the group. The empty folder checks that folders with no
            // files are recreated too.
            string[] files =
            {
                NewFile(Path.Combine("group", "a-" + keyId + ".txt"), "first"),
                NewFile(Path.Combine("group", "sub", "b.txt"), "second"),
                Directory.CreateDirectory(Path.Combine(root, "empty")).FullName
            };
            client.Listen();

            // root is the base that relative paths are taken from. The receiver therefore rebuilds
            // a-…, sub/b.txt and empty under the chosen folder.
            guest.SendGroupOfFiles(files, root);
            Assert.True(requests.TryTake(out string groupID, Wait));
            string chosen = Path.Combine(folder, "chosen");
            // Nothing is saved until ProcessQueue receives the groupID and the folder. The final
            // assertion checks that the group was not left under SaveTo.
            receiver.ProcessQueue(groupID, chosen);

            Assert.True(done.TryTake(out string message, Wait));
            Assert.Equal("3 files downloaded and saved to " + chosen, message);
            Assert.Equal("first", File.ReadAllText(Path.Combine(chosen, "a-" + keyId + ".txt")));
            Assert.Equal("second", File.ReadAllText(Path.Combine(chosen, "sub", "b.txt")));
            Assert.True(Directory.Exists(Path.Combine(chosen, "empty")));
            Assert.False(Directory.Exists(Path.Combine(folder, "received", groupID)));
        }

        [Fact]
        public void FileWhoseCrcDoesNotMatchIsDeletedAndNotReported()
        {
            // This receiver is subscribed to no manager; the test hands it the message directly.
            GenericFileMessageReceiver receiver = new GenericFileMessageReceiver { SaveTo = Path.Combine(folder, "received") };
            bool reported = false;
            receiver.SubspaceFileReceived += (sender, file) => reported = true;
            // The guest sends to a key that nobody listens on; the test takes the message itself.
            guest.KeyID = keyId + "-unheard";
            guest.SendFile(NewFile("damaged.txt", "bytes on the way"));
            HttpPostWebRequest post = new HttpPostWebRequest();
            // The Key field is the CLIENT key type, a colon and the key id, matching what the
            // guest transmits to.
            var fields = new List<PostItem> { new SimplePostItem("Key", "CLIENT:" + guest.KeyID) };
            Dictionary<string, string> message;
            // Posts the key to the relay's Subspace/RelayStation endpoint and reads back the JSON
            // message waiting for it.
            using (HttpWebResponse response = post.PostData(new Uri(Stubs.Url, "Subspace/RelayStation").ToString(), false, fields))
                message = JsonConvert.DeserializeObject<Dictionary<string, string>>(new StreamReader(response.GetResponseStream()).ReadToEnd());
            // XOR with 1 flips the lowest bit, so the checksum always differs: 10 becomes 11 and
            // 11 becomes 10.
            message["CRC32"] = (uint.Parse(message["CRC32"]) ^ 1).ToString();

            receiver.HandleMessage(client, new SubspaceEventParameters(message));

            Assert.False(reported);
            // Directory.GetFiles needs the WarpID folder to exist, so the download did happen and
            // the mismatched file was then removed.
            Assert.Empty(Directory.GetFiles(Path.Combine(folder, "received", message["WarpID"])));
        }

        [Fact]
        public void MessageWithoutAKnownTypeIsRefused()
        {
            GenericFileMessageReceiver receiver = new GenericFileMessageReceiver { SaveTo = Path.Combine(folder, "received") };
            var unknown = new Dictionary<string, string> { { "Command", "Export" }, { "Type", "Fax" }, { "WarpID", "w1" } };
            var missing = new Dictionary<string, string> { { "Command", "Export" }, { "WarpID", "w2" } };

            // Assert.Throws matches the exact type. An unknown Type must throw ArgumentException,
            // while a missing Type must throw a plain Exception naming the WarpID.
            Assert.Throws<ArgumentException>(() => receiver.HandleMessage(client, new SubspaceEventParameters(unknown)));
            Exception e = Assert.Throws<Exception>(() => receiver.HandleMessage(client, new SubspaceEventParameters(missing)));
            Assert.Equal("Missing type for warpid w2", e.Message);
        }
    }
}
