/*
 * Wraps two Center API lookups keyed by product key: each takes the shared ClientApi instance,
 * builds a GET request with a ProductKey filter and parses the reply into models.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using SelsaNix.Models;
using log4net;
using RestSharp;

namespace SelsaNix.WebServiceCommunications.ClientApi
{
    public static class ClientApiClient
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ClientApiClient));

        public static async Task<HostInfo> GetHostInfoForProductKey(string productKey)
        {
            var api = GetApiInstance();

            var getHostInfoRequest = new RestRequest("clienthostinfo");
            getHostInfoRequest.Method = Method.GET;
            getHostInfoRequest.AddHeader("Prefer", "plurality=singular");
            // Sent as "eq." plus the key, so key ABC123 becomes ProductKey=eq.ABC123.
            getHostInfoRequest.AddParameter("ProductKey", "eq." + productKey);

            // Errors from GetResponse, including an open circuit breaker, reach the caller
            // unchanged.
            var restResponse = await api.GetResponse(getHostInfoRequest);
            return HostInfo.FromJson(restResponse.Content);
        }

        public static async Task<Address[]> GetAddressesForProductKey(string productKey)
        {
            var api = GetApiInstance();

            var getAddressesRequest = new RestRequest("clienthostaddresses");
            getAddressesRequest.Method = Method.GET;
            getAddressesRequest.AddParameter("ProductKey", "eq." + productKey);

            var restResponse = await api.GetResponse(getAddressesRequest);

            var addresses = Address.ManyFromJson(restResponse.Content);

            // An empty list is treated as bad data, so callers always get at least one address.
            if (addresses.Length == 0)
            {
                throw new InvalidDataException("Expected non-zero number of addresses from API, got 0");
            }

            return addresses;
        }

        private static WebServiceCommunications.ClientApi.ClientApi GetApiInstance()
        {
            try
            {
                return WebServiceCommunications.ClientApi.ClientApi.Instance;
            }
            catch (TypeInitializationException tie)
            {
                // Rethrows the cause when ClientApi's static initialisers fail, so callers see
                // that error instead of the wrapper.
                throw tie.InnerException;
            }
        }
    }
}
