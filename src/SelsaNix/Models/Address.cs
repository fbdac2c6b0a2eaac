/*
 * Describes one network endpoint of a host, read from JSON, which builds its URI from whichever
 * port is set and sorts by priority, highest first.
 */
using System;
using Newtonsoft.Json;

namespace SelsaNix.Models
{
    public class Address : IComparable<Address>
    {
        public string Name { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public int SecurePort { get; set; }
        public int Priority { get; set; }
        public string Uri
        {
            get
            {
                bool useHttps = Port == 0 && SecurePort != 0;
                string protocol = "http" + (useHttps ? "s" : "");
                int usePort = Port != 0 ? Port : SecurePort;
                return protocol + "://" + Host + ":" + usePort;
            }
        }

        public static Address OneFromJson(string input)
        {
            return JsonConvert.DeserializeObject<Address>(input);
        }
        public static Address[] ManyFromJson(string input)
        {
            return JsonConvert.DeserializeObject<Address[]>(input);
        }

        /// <summary>
        /// Reverses numeric order so a sort puts higher Priority first, e.g. 5 before 2; equal
        /// priorities compare as 0. other must not be null.
        /// </summary>
        public int CompareTo(Address other)
        {
            if (Priority == other.Priority) return 0;
            if (Priority > other.Priority) return -1;
            if (Priority < other.Priority) return 1;

            throw new ArgumentException("Addresses without Priorities are not comparable"); // should never happen
        }
    }
}
