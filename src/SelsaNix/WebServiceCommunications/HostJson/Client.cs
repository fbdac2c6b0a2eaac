/*
 * Provides one shared client for a JSON web service. Setting a working address builds a RestSharp
 * client with its own cookie container, and every call then goes through MakeClientRequest, which
 * names the service operation in a "Method" query parameter and serializes any input into a "json"
 * parameter. Authenticate must run first: it sets the address, then Login posts the credentials
 * and records the outcome in Authenticated, while the cookie container keeps whatever cookies the
 * server sets for later calls. Most other methods check the response status and deserialize the
 * content on success or throw otherwise.
 */
using System;
using System.Collections.Generic;
using System.Net;
using SelsaNix.Models;
using Newtonsoft.Json;
using RestSharp;

namespace SelsaNix.WebServiceCommunications.HostJson
{
    public class Client
    {
        /// <summary>
        /// The constructor is private, so this is the only instance, and its address, cookies and
        /// Authenticated flag are shared by all callers.
        /// </summary>
        public static Client Instance { get; } = new Client();
        /// <summary>
        /// Stays null until WorkingAddress is assigned, so the address must be set before any
        /// request is made.
        /// </summary>
        private RestClient _client;
        public bool Authenticated { get; set; }
        public Address WorkingAddress
        {
            set
            {
                // Each assignment replaces the client with a fresh, empty cookie container, so
                // cookies from an earlier login are dropped and Login has to run again.
                _client = new RestClient(value.Uri) {CookieContainer = new CookieContainer()};
            }
        }

        private Client() { }


        /// <summary>
        /// The input goes in the query of a GET, or in the body of a POST.
        /// </summary>
        private IRestResponse MakeClientRequest(string route, string method, object input = null, Method httpMethod = Method.GET)
        {
            var request = new RestRequest(route, httpMethod);
            request.AddQueryParameter("Method", method);
            if (input != null)
            {
                // The whole input becomes one JSON string; for Login that is an object with
                // Username and Password keys.
                request.AddParameter("json", JsonConvert.SerializeObject(input));
            }

            return _client.Execute(request);
        }

        private static bool ResponseIsOk(IRestResponse resp)
        {
            // Both checks are needed: Completed only means a response arrived, not a transport
            // failure or timeout, and the OK check rejects server error statuses.
            return resp.ResponseStatus == ResponseStatus.Completed && resp.StatusCode == HttpStatusCode.OK;
        }

        public bool Login(UserInfo userInfo)
        {
            var input = new Dictionary<string, string>
            {
                { "Username", userInfo.User },
                { "Password", userInfo.Password }
            };

            // Posted, so the password stays out of the URL that servers and proxies log.
            var resp = MakeClientRequest("UserServicesJSON.aspx", "Login", input, Method.POST);
            // The && short-circuits, so the content is parsed only on an OK response; an OK body
            // without a "LoggedIn" key throws KeyNotFoundException instead of yielding false.
            Authenticated = ResponseIsOk(resp) && JsonConvert.DeserializeObject<Dictionary<string, bool>>(resp.Content)["LoggedIn"];

            return Authenticated;
        }

        public void Authenticate(UserInfo userInfo, Address workingAddress)
        {
            WorkingAddress = workingAddress;
            // Login has already set Authenticated, so it is false when this exception is thrown.
            if (!Login(userInfo))
            {
                throw new UnauthorizedAccessException("Failed to authenticate as " + userInfo.User + " at " + workingAddress.Host);
            }
        }

        public bool IsProductKeyValid(string productKey)
        {
            var input = new Dictionary<string, string>
            {
                { "ProductKey", productKey }
            };
            var resp = MakeClientRequest("UserServicesJSON.aspx", "IsProductKeyValid", input);

            // Unlike the GuestInfo calls below, a failed request here yields false instead of an
            // exception.
            return ResponseIsOk(resp) && JsonConvert.DeserializeObject<Dictionary<string, bool>>(resp.Content)["IsValid"];
        }

        public GuestInfo RequestProduct(string productKey)
        {
            var input = new Dictionary<string, string>
            {
                { "ProductKey", productKey }
            };
            var resp = MakeClientRequest("DeviceService/SecureClientServiceJSON.aspx", "RequestProduct", input);

            if (ResponseIsOk(resp))
            {
                return JsonConvert.DeserializeObject<GuestInfo>(resp.Content);
            }

            throw new NullReferenceException("Failed to get GuestInfo for " + productKey);
        }

        public GuestInfo CheckSession(string guestId)
        {
            // The guest id is sent under the SessionId key.
            var input = new Dictionary<string, string>
            {
                { "SessionId", guestId }
            };

            var resp = MakeClientRequest("DeviceService/SecureClientServiceJSON.aspx", "CheckSession", input);
            if (ResponseIsOk(resp))
            {
                return JsonConvert.DeserializeObject<GuestInfo>(resp.Content);
            }

            throw new NullReferenceException("Failed to check session for " + guestId);
        }

        public void ReleaseSession(string guestId)
        {
            var input = new Dictionary<string, string>
            {
                { "SessionId", guestId }
            };

            var resp = MakeClientRequest("DeviceService/SecureClientServiceJSON.aspx", "ReleaseSession", input);
            if (ResponseIsOk(resp))
            {
                // Success depends only on the status; the response body is ignored.
                return;
            }

            throw new InvalidOperationException("Failed to release session for " + guestId);
        }

        public GuestInfo StartVmByProductKey(string productKey)
        {
            var input = new Dictionary<string, string>
            {
                { "ProductKey", productKey }
            };

            var resp = MakeClientRequest("DeviceService/SecureClientServiceJSON.aspx", "StartVMByProductKey", input);
            if (ResponseIsOk(resp))
            {
                return JsonConvert.DeserializeObject<GuestInfo>(resp.Content);
            }

            throw new NullReferenceException("Failed to get GuestInfo when starting session for " + productKey);
        }

        public GuestInfo StartVmByAppName(string appName)
        {
            var input = new Dictionary<string, string>
            {
                { "AppName", appName }
            };

            var resp = MakeClientRequest("DeviceService/SecureClientServiceJSON.aspx", "StartVMByAppName", input);
            if (ResponseIsOk(resp))
            {
                return JsonConvert.DeserializeObject<GuestInfo>(resp.Content);
            }

            throw new NullReferenceException("Failed to get GuestInfo when starting session for " + appName);
        }
    }
}
