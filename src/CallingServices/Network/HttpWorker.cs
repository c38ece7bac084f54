/*
 * Sends a fixed JSON body to a fixed URL by POST, or runs a GET against it, either directly or
 * through an authenticated web proxy. Each method builds its own HttpClient and disposes it when
 * done. POST methods return whether the status code was a success. GET methods return true once
 * the body has been read, and an error status or network failure reaches the caller as an
 * exception.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Integrate.SharedFunctions;
using CallingServices.storage;

namespace CallingServices.Network
{
    class HttpWorker
    {
        private readonly Log _runningLog;
        private readonly CallGlobalSettings _globalSettings;
        private readonly string _globalUrl;
        private readonly string _globalJson;
        /// <summary>
        /// The proxy fields are set only by the proxy constructor, and only the two proxy methods
        /// read them.
        /// </summary>
        private readonly string _globalProxyUrl;
        private readonly int _globalProxyPort;
        private readonly string _globalProxyUserName;
        private readonly string _globalProxyPassword;

        //HttpWorker without Proxy
        public HttpWorker(string url, string json, Log log, CallGlobalSettings gSet)
        {
            _runningLog = log;
            _globalUrl = url;
            _globalJson = json;
        }

        //HttpWorker With Proxy
        public HttpWorker(string url, string json, string proxyUrl, int proxyPort, string proxyUserName, string proxyPassword, Log log, CallGlobalSettings gSet)
        {
            _globalUrl = url;
            _globalJson = json;
            _globalProxyUrl = proxyUrl;
            _globalProxyPort = proxyPort;
            _globalProxyUserName = proxyUserName;
            _globalProxyPassword = proxyPassword;
            _runningLog = log;
            _globalSettings = gSet;
        }

        //Method to check the Post connection
        public async Task<bool> Post()
        {
            // A new client is created and disposed on every call, so no connection state carries
            // over between calls.
            using (var client = new HttpClient())
            {
                // The body is sent as UTF-8 with an application/json content type.
                var response = await client.PostAsync(_globalUrl, new StringContent(_globalJson, Encoding.UTF8, "application/json"));
                var responseContent = await response.Content.ReadAsStringAsync();

                // The response body is logged whatever the status, and only then is success
                // reported.
                _runningLog.LogMessage("HTTP POST response from " + _globalUrl + " :: " + responseContent + "\n");
                return response.IsSuccessStatusCode;
            }
        }

        //Method to check the Get connection
        public async Task<bool> Get()
        {
            using (var client = new HttpClient())
            {
                // The body is discarded. GetStringAsync throws on a non-success status, so
                // reaching the return below means the request succeeded.
                await client.GetStringAsync(_globalUrl);          
            }
            return true;
        }

        /* Method to Post call with proxy
         */

        public async Task<bool> PostwithProxy()
        {
            // Set Info for Proxy
            var proxyInfo = string.Format("{0}:{1}", _globalProxyUrl, _globalProxyPort);
            var credentials = new NetworkCredential(_globalProxyUserName, _globalProxyPassword);

            // The address string is host and port, so port 8080 gives "host:8080". Passing false
            // for bypassOnLocal sends local addresses through the proxy as well.
            var httpClientProxy = new WebProxy(proxyInfo, false)
            {
                UseDefaultCredentials = false,
                Credentials = credentials,

            };

            // The handler turns off default credentials, so only the explicit proxy credentials
            // are offered.
            var httpClientHandlerProxy = new HttpClientHandler
            {
                Proxy = httpClientProxy,
                PreAuthenticate = true,
                UseDefaultCredentials = false,
            };

            // Pass proxy to client
            using (var client = new HttpClient(httpClientHandlerProxy))
            {
                var response = await client.PostAsync(_globalUrl, new StringContent(_globalJson, Encoding.UTF8, "application/json"));
                var responseContent = await response.Content.ReadAsStringAsync();

                _runningLog.LogMessage("HTTP POST response from " + _globalUrl + " :: " + responseContent + "\n");
                return response.IsSuccessStatusCode;
            }
        }

        /* Method to Get call with proxy
         */
        public async Task<bool> GetwithProxy()
        {
            var proxyInfo = string.Format("{0}:{1}", _globalProxyUrl, _globalProxyPort);
            var credentials = new NetworkCredential(_globalProxyUserName, _globalProxyPassword);

            var httpClientProxy = new WebProxy(proxyInfo, false)
            {
                UseDefaultCredentials = false,
                Credentials = credentials,
            };

            var handler = new HttpClientHandler
            {
                Proxy = httpClientProxy,
                PreAuthenticate = true,
                UseDefaultCredentials = false,
            };

            using (var client = new HttpClient(handler))
            {
                // As in Get, a failed request throws instead of returning false.
                await client.GetStringAsync(_globalUrl);
            }
            return true;
        }
    }
}
