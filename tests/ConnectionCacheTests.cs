/*
 * Exercises Connection.Serialize and Connection.LoadCachedConnection, with each test under its own
 * product key so the files in Preferences.APZ_DIRECTORY do not collide. The tests check that a
 * remembered password is stored only as an encrypted Validation and that a Validation encrypted
 * with a key from the product key and machine name still loads. They also check that an expired
 * cache drops HostInfo and renews the expiry, and that a broken or missing file gives null.
 * Serializing with no product key throws MemberAccessException.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using SelsaNix.Models;
using SelsaNix.Utils;
using Zaldenor.Crypt;
using Xunit;

namespace SelsaNix.Tests
{
    // A connection cached as <product key>.apz in the data folder, with its remembered password.
    public class ConnectionCacheTests
    {
        /// <summary>
        /// HostInfo carries the product key that names the cache file.
        /// </summary>
        private static Connection NewConnection(string productKey, bool rememberPassword)
        {
            return new Connection(true)
            {
                HostInfo = new HostInfo { ProductKey = productKey, Name = "Accounts" },
                UserInfo = new UserInfo { User = "alice", Password = "s3cret", RememberPassword = rememberPassword }
            };
        }

        [Fact]
        public void SerializedConnectionLoadsBackWithItsRememberedPassword()
        {
            NewConnection("CACHE-REMEMBER", true).Serialize();

            Connection loaded = Connection.LoadCachedConnection("CACHE-REMEMBER");

            Assert.Equal("Accounts", loaded.HostInfo.Name);
            Assert.Equal("alice", loaded.UserInfo.User);
            Assert.NotNull(loaded.UserInfo.Validation);
            // The file on disk never contains the plain password, yet Password is read back from
            // Validation.
            Assert.DoesNotContain("s3cret", File.ReadAllText(Preferences.APZ_DIRECTORY + "CACHE-REMEMBER.apz"));
            Assert.Equal("s3cret", loaded.UserInfo.Password);
            // The stored Validation must not decrypt to the password under the key built from the
            // product key and machine name.
            Assert.NotEqual("s3cret", DecryptWithTheKeyOfItsNames(loaded.UserInfo.Validation, "CACHE-REMEMBER"));
        }

        private static string DecryptWithTheKeyOfItsNames(string validation, string productKey)
        {
            try
            {
                // The key is 24 bytes from the product key plus the machine name, and the IV is 8
                // bytes from the user name; GetFixedLengthBytesFromString repeats or cuts the text
                // to those lengths.
                return CryptDecrypt.crossLanguageDecrypt(validation, CryptDecrypt.GetFixedLengthBytesFromString(productKey + Environment.MachineName, 24),
                    CryptDecrypt.GetFixedLengthBytesFromString(Environment.UserName, 8));
            }
            catch (CryptographicException)
            {
                // A wrong key can throw while the padding is removed, and null then stands for
                // unreadable.
                return null;
            }
        }

        [Fact]
        public void PasswordSavedWithTheKeyOfItsNamesStillLoads()
        {
            // Only Validation is set, not Password, so the loaded Password can come only from
            // decrypting it.
            new Connection(true)
            {
                HostInfo = new HostInfo { ProductKey = "CACHE-OLDER", Name = "Accounts" },
                UserInfo = new UserInfo { User = "alice", Validation = CryptDecrypt.crossLanguageEncrypt("s3cret",
                    CryptDecrypt.GetFixedLengthBytesFromString("CACHE-OLDER" + Environment.MachineName, 24), CryptDecrypt.GetFixedLengthBytesFromString(Environment.UserName, 8)) }
            }.Serialize();

            Assert.Equal("s3cret", Connection.LoadCachedConnection("CACHE-OLDER").UserInfo.Password);
        }

        [Fact]
        public void ExpiredCacheDropsHostInfoAndRenewsTheExpiry()
        {
            Connection connection = NewConnection("CACHE-EXPIRED", true);
            // An expiry one minute in the past makes the cache stale when it is loaded.
            connection.CacheExpireTime = DateTime.Now.AddMinutes(-1);
            connection.Serialize();

            Connection loaded = Connection.LoadCachedConnection("CACHE-EXPIRED");

            // HostInfo is dropped so that the caller looks the host up again, and the new expiry
            // lies more than a day ahead, yet the credentials survive.
            Assert.Null(loaded.HostInfo);
            Assert.True(loaded.CacheExpireTime > DateTime.Now.AddDays(1));
            Assert.Equal("s3cret", loaded.UserInfo.Password);
        }

        [Fact]
        public void PasswordNotRememberedIsNotWritten()
        {
            NewConnection("CACHE-FORGET", false).Serialize();

            Connection loaded = Connection.LoadCachedConnection("CACHE-FORGET");

            // With RememberPassword false, neither the encrypted nor the plain password survives
            // the round trip.
            Assert.Null(loaded.UserInfo.Validation);
            Assert.Null(loaded.UserInfo.Password);
        }

        [Fact]
        public void UnreadableOrMissingCacheGivesNull()
        {
            // Text that fails to parse gives null, just as a file that was never written does.
            File.WriteAllText(Preferences.APZ_DIRECTORY + "CACHE-BROKEN.apz", "{ not json");

            Assert.Null(Connection.LoadCachedConnection("CACHE-BROKEN"));
            Assert.Null(Connection.LoadCachedConnection("CACHE-NEVER-SAVED"));
        }

        [Fact]
        public void SerializeWithoutProductKeyIsRefused()
        {
            // new Connection(true) has no HostInfo, so there is no product key to name the file.
            Assert.Throws<MemberAccessException>(() => new Connection(true).Serialize());
        }
    }
}
