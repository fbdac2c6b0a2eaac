using Newtonsoft.Json;

namespace SelsaNix.Models
{
    /// <summary>
    /// HostInfo contains all relevant information about the application stored in the MVC Database for client operability
    /// </summary>
    public class HostInfo
    {
        public string Name { get; set; }
        /// <summary>
        /// Required before Connection.Serialize: it names the .apz cache file and keys the password
        /// encryption.
        /// </summary>
        public string ProductKey { get; set; }
        public string SystemAppId { get; set; }
        public string Application { get; set; }
        public string AppHandle { get; set; }
        /// <summary>
        /// Address sorts by descending Priority, so sorting this array puts the preferred address
        /// first.
        /// </summary>
        public Address[] Addresses { get; set; }
        public int Offset { get; set; }
        public int SplashDelay { get; set; }
        public bool HasActiveService { get; set; }
        public string IconFile { get; set; }
        public string SplashFile { get; set; }

        public static HostInfo FromJson(string input)
        {
            return JsonConvert.DeserializeObject<HostInfo>(input);
        }
    }
}
