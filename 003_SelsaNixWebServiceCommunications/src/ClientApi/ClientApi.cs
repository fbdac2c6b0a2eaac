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
        /// One breaker shared by every call; five consecutive HttpListenerExceptions open it for a
        /// minute, during which calls fail without reaching the service.
        /// </summary>
        private static readonly Polly.Policy RetryPolicy = Policy
            .Handle<HttpListenerException>()
            .CircuitBreaker(5, TimeSpan.FromMinutes(1));

        private static readonly ILog Log = LogManager.GetLogger(typeof(ClientApi));
        /// <summary>
        /// Built during static initialization, so the token request runs once per process and a
        /// failure there surfaces as TypeInitializationException.
        /// </summary>
        private static readonly ClientApi INSTANCE = new ClientApi();

        private readonly string _baseUrl;
        private readonly string _authBaseUrl;

        private readonly string _authToken;

        private ClientApi()
        {
            string apiRoot = Preferences.Get("center.api.url", "https://api.center.example/");
            _authBaseUrl = apiRoot + "misc/";
            _baseUrl = apiRoot + "client/";
            _authToken = GetValidToken();
        }

        public static ClientApi Instance
        {
            // Yields null when no token was obtained, so callers must check before use.
            get { return INSTANCE?._authToken != null ? INSTANCE : null; }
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

            // The breaker only sees the task being created, not its failure; exceptions from
            // Execute surface through Result, wrapped in AggregateException, and do not count
            // toward tripping.
            var result = RetryPolicy.Execute(async () => await Execute(authClient, request)).Result;
            
            Dictionary<string, string> responseContent = JsonConvert.DeserializeObject<Dictionary<string, string>>(result.Content);

            // Throws KeyNotFoundException if the response body has no "token" field.
            var tokenValue =  responseContent["token"];
            return tokenValue;
        }

        public async Task<RestResponse> GetResponse(RestRequest request)
        {
            var client = new RestClient(_baseUrl);
            // The token is fetched once and reused, so an expired token is never renewed within
            // the process lifetime.
            client.AddDefaultHeader("Authorization", "Bearer " + _authToken);

            return await RetryPolicy.Execute(() => Execute(client, request));
        }

        private async Task<RestResponse> Execute(IRestClient client, IRestRequest request)
        {
            // Transport failures (timeout, DNS) show up as a non-Completed status rather than an
            // exception, hence the check below.
            var testResp = await client.ExecuteTaskAsync(request);
            var response = (RestResponse) testResp;

            if (response.ResponseStatus != ResponseStatus.Completed)
            {
                Log.Error($"Could not contact Center API: {response.ErrorMessage}");
                throw new HttpListenerException(0, "Couldn't contact Center API");
            }

            // Any status other than 200, including other 2xx codes, is treated as failure.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                Log.Error($"Response from Center API was not OK: {response.ErrorMessage} {response.Content}");
                throw new HttpListenerException((int)response.StatusCode, $"Invalid response from Center API.");
            }

            return response;
        }
    }
}
