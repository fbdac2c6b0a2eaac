using System;
using SelsaNix.Models;
using SelsaNix.Utils;

namespace SelsaNix.Tests
{
    /// <summary>
    /// Where the stand-in server (stubs/server.py) that tests/run.sh starts listens.
    /// </summary>
    internal static class Stubs
    {
        public static readonly Uri Url = new Uri(Environment.GetEnvironmentVariable("STUBS_URL") ?? "http://127.0.0.1:18930/");

        public static Address Address
        {
            get { return new Address { Name = "stand-in", Host = Url.Host, Port = Url.Port }; }
        }

        /// <summary>
        /// Points ClientApi at the stand-in; it reads the preference once, on its first use.
        /// </summary>
        public static void UseCenterApi()
        {
            Preferences.Set("center.api.url", Url.ToString());
        }
    }
}
