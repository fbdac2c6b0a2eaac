using System;
using System.Net;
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

        static Stubs()
        {
            // The Center, the host and the Subspace relay are one address here, where they are three
            // for the client; the relay's long polls would otherwise take the two connections that a
            // process opens to an address by default.
            ServicePointManager.DefaultConnectionLimit = 50;
        }

        public static Address Address
        {
            get { return new Address { Name = "stand-in", Host = Url.Host, Port = Url.Port }; }
        }

        /// <summary>
        /// Points ClientApi at the stand-in; it reads the preference each time it is built.
        /// </summary>
        public static void UseCenterApi()
        {
            Preferences.Set("center.api.url", Url.ToString());
        }
    }
}
