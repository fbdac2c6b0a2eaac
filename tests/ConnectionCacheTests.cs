using System;
using System.IO;
using System.Security.Cryptography;
using SelsaNix.Models;
using SelsaNix.Utils;
using Zaldenor.Crypt;
using Xunit;

namespace SelsaNix.Tests
{
    // J5: a connection cached as <product key>.apz in the data folder, with its remembered password.
    public class ConnectionCacheTests
    {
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
            NewConnection("J5-REMEMBER", true).Serialize();

            Connection loaded = Connection.LoadCachedConnection("J5-REMEMBER");

            Assert.Equal("Accounts", loaded.HostInfo.Name);
            Assert.Equal("alice", loaded.UserInfo.User);
            Assert.NotNull(loaded.UserInfo.Validation);
            Assert.DoesNotContain("s3cret", File.ReadAllText(Preferences.APZ_DIRECTORY + "J5-REMEMBER.apz"));
            Assert.Equal("s3cret", loaded.UserInfo.Password);
            Assert.NotEqual("s3cret", DecryptWithTheKeyOfItsNames(loaded.UserInfo.Validation, "J5-REMEMBER"));
        }

        private static string DecryptWithTheKeyOfItsNames(string validation, string productKey)
        {
            try
            {
                return CryptDecrypt.crossLanguageDecrypt(validation, CryptDecrypt.GetFixedLengthBytesFromString(productKey + Environment.MachineName, 24),
                    CryptDecrypt.GetFixedLengthBytesFromString(Environment.UserName, 8));
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        [Fact]
        public void PasswordSavedWithTheKeyOfItsNamesStillLoads()
        {
            new Connection(true)
            {
                HostInfo = new HostInfo { ProductKey = "J5-OLDER", Name = "Accounts" },
                UserInfo = new UserInfo { User = "alice", Validation = CryptDecrypt.crossLanguageEncrypt("s3cret",
                    CryptDecrypt.GetFixedLengthBytesFromString("J5-OLDER" + Environment.MachineName, 24), CryptDecrypt.GetFixedLengthBytesFromString(Environment.UserName, 8)) }
            }.Serialize();

            Assert.Equal("s3cret", Connection.LoadCachedConnection("J5-OLDER").UserInfo.Password);
        }

        [Fact]
        public void ExpiredCacheDropsHostInfoAndRenewsTheExpiry()
        {
            Connection connection = NewConnection("J5-EXPIRED", true);
            connection.CacheExpireTime = DateTime.Now.AddMinutes(-1);
            connection.Serialize();

            Connection loaded = Connection.LoadCachedConnection("J5-EXPIRED");

            Assert.Null(loaded.HostInfo);
            Assert.True(loaded.CacheExpireTime > DateTime.Now.AddDays(1));
            Assert.Equal("s3cret", loaded.UserInfo.Password);
        }

        [Fact]
        public void PasswordNotRememberedIsNotWritten()
        {
            NewConnection("J5-FORGET", false).Serialize();

            Connection loaded = Connection.LoadCachedConnection("J5-FORGET");

            Assert.Null(loaded.UserInfo.Validation);
            Assert.Null(loaded.UserInfo.Password);
        }

        [Fact]
        public void UnreadableOrMissingCacheGivesNull()
        {
            File.WriteAllText(Preferences.APZ_DIRECTORY + "J5-BROKEN.apz", "{ not json");

            Assert.Null(Connection.LoadCachedConnection("J5-BROKEN"));
            Assert.Null(Connection.LoadCachedConnection("J5-NEVER-SAVED"));
        }

        [Fact]
        public void SerializeWithoutProductKeyIsRefused()
        {
            Assert.Throws<MemberAccessException>(() => new Connection(true).Serialize());
        }
    }
}
