/*
 * Covers the XML connection file type aliased here as Connection: create one, set a remembered
 * password, save it and read it back. Each test instance gets a fresh temporary .apz path, which
 * Dispose deletes. The tests check how watch directories and extensions are edited, that a
 * password which is not remembered stays out of the file, and that a Validation encrypted with a
 * names-based AES key is read and re-encrypted. A hand-written file with a namespaced ProductKey,
 * partial addresses and an unknown element still loads.
 */
using System;
using System.IO;
using System.Linq;
using SelsaNix.WebServiceCommunications.ZaldenorCenterClientService;
using Zaldenor.Crypt;
using Xunit;
using Connection = SelsaNix.XmlUtils.Connection;

namespace SelsaNix.Tests
{
    // The legacy XML .apz connection files.
    public class LegacyConnectionTests : IDisposable
    {
        /// <summary>
        /// A GUID file name keeps test instances that run at the same time off each other's files.
        /// </summary>
        private readonly string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".apz");

        public void Dispose()
        {
            // xUnit calls Dispose after each test, and File.Delete does not throw when the file
            // was never written.
            File.Delete(path);
        }

        private Connection NewConnection(string productKey = "DEMO-0001-ACCT")
        {
            HostInfo info = new HostInfo
            {
                Name = "Accounts", ProductKey = productKey, Application = "Accounts", SystemAppId = Guid.NewGuid(),
                Addresses = new[] { new Address { Name = "local", Host = "127.0.0.1", Port = 8080, Priority = 10 } }
            };
            // Create binds the connection to path, which SerializeInstance later writes to and
            // Deserialize reports back as Path.
            Connection connection = Connection.Create(info, path);
            connection.User = "alice";
            connection.RememberPassword = true;
            connection.Password = "secret";
            return connection;
        }

        [Fact]
        public void SavedConnectionReadsBackWithPasswordAddressesAndWatches()
        {
            Connection connection = NewConnection();
            connection.WatchDirectories = new[] { "/srv/in" };
            connection.WatchExtensions = new[] { ".pdf" };
            connection.AddWatchDirectory("/srv/scans");
            // The directory list ends as just /srv/scans, and the extension list as .pdf then .tif
            // in the order they were added.
            connection.RemoveWatchDirectory("/srv/in");
            connection.AddWatchExtension(".tif");
            connection.SerializeInstance();

            Connection loaded = Connection.Deserialize(path);

            // Password still reads correctly from the original object after saving, as well as
            // from the loaded copy.
            Assert.Equal("secret", connection.Password);
            Assert.Equal("secret", loaded.Password);
            Assert.Equal("DEMO-0001-ACCT", loaded.ProductKey);
            Assert.Equal(path, loaded.Path);
            Assert.Equal("127.0.0.1:8080", loaded.Addresses.Single().Host + ":" + loaded.Addresses.Single().Port);
            Assert.Equal(new[] { "/srv/scans" }, loaded.WatchDirectories);
            Assert.Equal(new[] { ".pdf", ".tif" }, loaded.WatchExtensions);
            Assert.Equal("alice", loaded.ReloadConnectionInfoIntoNewInstance().User);
        }

        [Fact]
        public void PasswordSetOnALowerCaseKeyReadsBackOnceSaved()
        {
            // The key is set in lower case while a loaded ProductKey comes back upper-cased, as
            // the file test below shows, and the password must still decrypt.
            Connection.Serialize(NewConnection("demo-0001-acct"), path);

            Assert.Equal("secret", Connection.Deserialize(path).Password);
        }

        [Fact]
        public void PasswordNotRememberedIsNotWritten()
        {
            Connection connection = NewConnection();
            connection.RememberPassword = false;
            // Validation is captured before saving, to check that Serialize leaves the in-memory
            // value unchanged.
            string validation = connection.Validation;

            Connection.Serialize(connection, path);

            Assert.DoesNotContain(validation, File.ReadAllText(path));
            // A password left out of the file reads back as an empty string, not null.
            Assert.Equal("", Connection.Deserialize(path).Password);
            Assert.Equal(validation, connection.Validation);
        }

        [Fact]
        public void PasswordWrittenTheOlderWayIsReadAndRewritten()
        {
            Connection connection = NewConnection();
            // The AES key is built from a fixed prefix followed by the user's domain name, the
            // machine name and the user name.
            string older = CryptDecrypt.EncryptAES("older", "zaldenor.client.enc." + Environment.UserDomainName + "." +
                Environment.MachineName + "." + Environment.UserName);
            connection.Validation = older;

            // Once Password has been read, Validation holds a different ciphertext, and reading
            // Password again still gives the same text.
            Assert.Equal("older", connection.Password);
            Assert.NotEqual(older, connection.Validation);
            Assert.Equal("older", connection.Password);
        }

        [Fact]
        public void FileWrittenBeforeTheServiceNamespaceIsRead()
        {
            File.WriteAllText(path,
                "<?xml version=\"1.0\"?><Connection Name=\"Old\"><ProductKey xmlns=\"http://www.zaldenor.com/\">old-key</ProductKey>" +
                "<Addresses><Address Name=\"a\"><Host>10.0.0.5</Host><Port>80</Port><Priority>2</Priority></Address>" +
                "<Address Name=\"b\"><Host>10.0.0.6</Host><SecurePort>443</SecurePort></Address></Addresses>" +
                "<User>bob</User><PreferredAddress Name=\"p\"><Host>10.0.0.7</Host><Port>8080</Port></PreferredAddress>" +
                "<Unexpected>x</Unexpected></Connection>");

            Connection loaded = Connection.Deserialize(path);

            // The product key is upper-cased on load, and unknown elements such as Unexpected are
            // ignored.
            Assert.Equal("OLD-KEY", loaded.ProductKey);
            Assert.Equal("bob", loaded.User);
            Assert.Equal(new[] { "a:10.0.0.5:80:0:2", "b:10.0.0.6:0:443:0" },
                loaded.Addresses.Select(a => a.Name + ":" + a.Host + ":" + a.Port + ":" + a.SecurePort + ":" + a.Priority));
            Assert.Equal("10.0.0.7:8080", loaded.PreferredAddress.Host + ":" + loaded.PreferredAddress.Port);
        }
    }
}
