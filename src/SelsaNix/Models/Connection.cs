/*
 * Saves a host's connection data as indented JSON in a .apz file named by product key, and
 * restores it, dropping the host info once its cache time has passed. Serialize names the file by
 * HostInfo.ProductKey and stores the password only in encrypted form. LoadCachedConnection reads
 * the file named by the given key and decrypts with that same key, so both keys must match for a
 * round trip.
 */
using System;
using System.IO;
using SelsaNix.Utils;
using log4net;
using Newtonsoft.Json;

namespace SelsaNix.Models
{
    public class Connection
    {
        private static readonly ILog log = LogManager.GetLogger(typeof (Connection));

        public HostInfo HostInfo { get; set; }
        public ClientSettings ClientSettings { get; set; }
        public DateTime CacheExpireTime { get; set; }
        public UserInfo UserInfo { get; set; }

        public Connection()
        {
            ClientSettings = ClientSettings.DefaultClientSettings();
        }

        /// <summary>
        /// Newtonsoft uses the parameterless constructor; this overload can also start the expiry
        /// from now.
        /// </summary>
        public Connection(bool setExpiration) : this()
        {
            if (setExpiration)
            {
                ResetCacheExpireTime();
            }           
        }

        public void ResetCacheExpireTime()
        {
            // Expiry is now plus the preference in days, 3 by default; a non-numeric preference
            // makes double.Parse throw.
            CacheExpireTime = DateTime.Now.AddDays(double.Parse(Preferences.Get("connection.cache.expiredays", "3")));
        }

        public static Connection Deserialize(string file)
        {
            return JsonConvert.DeserializeObject<Connection>(File.ReadAllText(file));
        }

        public static Connection LoadCachedConnection(string pKey)
        {
            try
            {
                var cachedConnection = Deserialize(Preferences.APZ_DIRECTORY + pKey + ".apz");
                // An expired cache keeps user and window settings but clears HostInfo and restarts
                // the expiry, so the caller gets a connection with null HostInfo.
                if (DateTime.Now >= cachedConnection.CacheExpireTime)
                {
                    log.Info("Read saved connection for " + pKey + ", but HostInfo was expired.");
                    cachedConnection.HostInfo = null;
                    cachedConnection.ResetCacheExpireTime();
                }

                if (!string.IsNullOrEmpty(cachedConnection.UserInfo?.Validation))
                {
                    // Password is not stored in the file, so it is rebuilt here from the encrypted
                    // Validation.
                    cachedConnection.UserInfo.Password = new Password(pKey)
                        .DecryptValidation(cachedConnection.UserInfo.Validation);
                }

               return cachedConnection;   
            }
            catch (Exception e)
            {
                // Any failure, such as a missing file, bad JSON or failed decryption, yields null
                // instead of an exception.
                log.Error("Couldn't read saved connection data for " + pKey, e);
                return null;
            }            
        }

        public void Serialize()
        {
            if (HostInfo?.ProductKey == null)
            {
                throw new MemberAccessException("Connection does not have product key data: it cannot be serialized");
            }

            // With RememberPassword false the earlier Validation is cleared; with no Password set,
            // Validation is left as it was.
            if (UserInfo?.Password != null)
            {
                UserInfo.Validation = UserInfo.RememberPassword ? new Password(HostInfo.ProductKey).EncryptPassword(UserInfo.Password) : null;
            }

            // FileMode.Create replaces any earlier file for this product key.
            using (var fileStream = File.Open(Preferences.APZ_DIRECTORY + HostInfo.ProductKey + ".apz", FileMode.Create))
            {
                using (var streamWriter = new StreamWriter(fileStream))
                {
                    using (var writer = new JsonTextWriter(streamWriter))
                    {
                        writer.Formatting = Formatting.Indented;
                        var serializer = new JsonSerializer();
                        serializer.Serialize(writer, this);
                    }
                }
            }
        }
    }
}
