/*
 * Talks to the Center API over REST. One shared instance first fetches a bearer token from the
 * misc endpoint, then sends caller-built requests to the client endpoint with that token. Every
 * call, token requests included, runs through one static Polly circuit breaker. Execute turns any
 * incomplete or non-200 response into an HttpListenerException carrying the status code, which
 * GetResponse checks for 401 so it can refresh the token and resend.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using SelsaNix.Models;
using SelsaNix.Utils;
using log4net;
using Newtonsoft.Json;
using Polly;
using RestSharp;

namespace SelsaNix.WebServiceCommunications.ClientApi
{
    public class ClientApi
    {
        /// <summary>
        /// Shared by every request: after five HttpListenerExceptions in a row the breaker opens,
        /// and for one minute calls fail without being sent.
        /// </summary>
        private static readonly AsyncPolicy CircuitBreaker = Policy
            .Handle<HttpListenerException>()
            .CircuitBreakerAsync(5, TimeSpan.FromMinutes(1));

        private static readonly ILog Log = LogManager.GetLogger(typeof(ClientApi));
        /// <summary>
        /// Built on first use, and built again on a later use while it has no token, so a token
        /// request that failed is made again.
        /// </summary>
        private static ClientApi INSTANCE;
        private static readonly object InstanceLock = new object();

        private readonly string _baseUrl;
        private readonly string _authBaseUrl;

        private string _authToken;

        private ClientApi()
        {
            // The root is joined by plain concatenation, so it needs its trailing slash; the
            // default gives .../misc/rpc/gettoken for tokens and .../client/ for data.
            string apiRoot = Preferences.Get("center.api.url", "https://api.center.example/");
            _authBaseUrl = apiRoot + "misc/";
            _baseUrl = apiRoot + "client/";
            _authToken = GetValidToken();
        }

        public static ClientApi Instance
        {
            get
            {
                lock (InstanceLock)
                {
                    // Rebuilt when there is no instance or it holds no token; the constructor
                    // blocks on the token request, and any failure there propagates out of this
                    // getter.
                    if (INSTANCE?._authToken == null)
                    {
                        INSTANCE = new ClientApi();
                    }
                    // Null when the new instance still has no token.
                    return INSTANCE._authToken != null ? INSTANCE : null;
                }
            }
        }

        private string GetValidToken()
        {
            var authClient = new RestClient(_authBaseUrl);

            var request = new RestRequest("rpc/gettoken");
            request.Method = Method.POST;

            Dictionary<string, string> credentials = new Dictionary<string, string>()
            {
                {"username", "clientuser"},
                {"pass", "<PASSWORD>" }
            };
            request.RequestFormat = DataFormat.Json;
            request.AddBody(credentials);

            // Exceptions from Execute count toward tripping the breaker and surface through
            // Result, wrapped in AggregateException.
            var result = CircuitBreaker.ExecuteAsync(() => Execute(authClient, request)).Result;
            
            // A reply without a "token" key makes the lookup below throw KeyNotFoundException.
            Dictionary<string, string> responseContent = JsonConvert.DeserializeObject<Dictionary<string, string>>(result.Content);

            return responseContent["token"];
        }

        public async Task<RestResponse> GetResponse(RestRequest request)
        {
            var client = new RestClient(_baseUrl);
            client.AddDefaultHeader("Authorization", "Bearer " + _authToken);

            try
            {
                return await CircuitBreaker.ExecuteAsync(() => Execute(client, request));
            }
            catch (HttpListenerException e) when (e.NativeErrorCode == (int) HttpStatusCode.Unauthorized)
            {
                // The token has expired: a new one, and the request once more.
                _authToken = GetValidToken();
                // Removed first so the retry carries only the new token, not both headers.
                client.RemoveDefaultParameter("Authorization");
                client.AddDefaultHeader("Authorization", "Bearer " + _authToken);
                // Only one retry: a second 401 propagates to the caller.
                return await CircuitBreaker.ExecuteAsync(() => Execute(client, request));
            }
        }

        private async Task<RestResponse> Execute(IRestClient client, IRestRequest request)
        {
            var response = (RestResponse) await client.ExecuteTaskAsync(request);

            if (response.ResponseStatus != ResponseStatus.Completed)
            {
                Log.Error($"Could not contact Center API: {response.ErrorMessage}");
                // Status code 0 here, so connection failures never match the 401 filter in
                // GetResponse.
                throw new HttpListenerException(0, "Couldn't contact Center API");
            }

            if (response.StatusCode != HttpStatusCode.OK)
            {
                Log.Error($"Response from Center API was not OK: {response.ErrorMessage} {response.Content}");
                // The HTTP status becomes NativeErrorCode, which GetResponse checks for 401.
                throw new HttpListenerException((int)response.StatusCode, "Invalid response from Center API.");
            }

            return response;
        }
    }
}
