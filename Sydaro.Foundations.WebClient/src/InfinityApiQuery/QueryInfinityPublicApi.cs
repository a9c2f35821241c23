using System.Web;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Security;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Sydaro.Foundations.WebClient.Api;
using Sydaro.Foundations.WebClient.Api.InfinityApiQuery;

namespace Sydaro.Foundations.WebClient.InfinityApiQuery
{
    /// <summary>
    /// Construct an instance of the API which can be used to query for 32 character file hashes in the Sydaro cloud
    /// </summary>
    class QueryInfinityPublicApi : IInfinityApiQuery
    {
        /// <summary>
        /// Maximum number of hashes supported per request
        /// </summary>
        public const int MAX_NUM_HASHES = 32;

        /// <summary>
        /// Logger instance for all writes done through this class
        /// </summary>
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// HTTP Uri for the Sydaro API endpoint
        /// </summary>
        private string Uri { get; } = "https://api.vendor.example/apiv2.2/";

        /// <summary>
        /// Web proxy, if any
        /// </summary>
        private IWebProxy WebProxy { get; }

        /// <summary>
        /// Sydaro API Key
        /// </summary>
        private string ApiKey { get; }

        /// <summary>
        /// The authentication header used by the Sydaro API
        /// </summary>
        private string AuthHeader { get; } = "X-IAUTH";

        /// <summary>
        /// The request type used by the Sydaro API
        /// </summary>
        private string RequestType { get; } = "GET";

        /// <summary>
        /// The cache level used by HttpWebRequest
        /// </summary>
        private RequestCacheLevel RequestCacheLevel { get; } = RequestCacheLevel.BypassCache;

        /// <summary>
        /// Construct a instance of QueryInfinityPublicApi
        /// </summary>
        public QueryInfinityPublicApi()
        {
        }

        /// <summary>
        /// Construct a instance of QueryInfinityPublicApi
        /// </summary>
        /// <param name="apiKey">Sydaro API Key you've been provided.</param>
        /// <param name="uri">Base URL (default: the public API endpoint)</param>
        /// <param name="webProxy">Web Proxy, if any.</param>
        public QueryInfinityPublicApi(string apiKey, string uri, IWebProxy webProxy = null)
        {
            if (!string.IsNullOrEmpty(uri))
                Uri = uri;
            ApiKey = apiKey;
            WebProxy = webProxy;
        }

        /// <summary>
        /// This API call returns the score associated with one or more 32-character hashes. Please see documentation for detailed usage.
        /// </summary>
        /// <param name="hashes">One to 32 hashes (sha256 or sha1)</param>
        /// <param name="options">Valid options are 1 (commonly seen information), 2 (extended information)</param>
        /// <param name="webProxy">Optional web proxy information</param>
        /// <param name="cancellationToken">a token to signal a timeout operation to cancel</param>
        /// <returns>InfinityApiQueryResponse instance</returns>
        public IInfinityApiQueryResponse QueryScores(ICollection<string> hashes, 
            QueryOptions options = QueryOptions.Default, IWebProxy webProxy = null, CancellationToken cancellationToken = new CancellationToken())
        {
            // the API can only support 32 hashes at a time
            if (hashes == null || hashes.Count == 0)
            {
                // Null or an empty collection is rejected before any request is made.
                throw new ArgumentException("Min of one hash required", nameof(hashes));
            }
            if (hashes.Count > MAX_NUM_HASHES)
            {
                // More than 32 hashes throws; callers must split larger sets into batches.
                throw new ArgumentException($"Max of {MAX_NUM_HASHES} hashes supported", nameof(hashes));
            }
            string responseText;
            try
            {
                // A proxy given to this call is used for it alone; otherwise the constructor's.
                var request = CreateQuery(hashes, Uri, options, webProxy ?? WebProxy);
                // With no token, the plain blocking call is used and the request's own Timeout
                // applies. With a token, the async path below is used.
                responseText = cancellationToken == CancellationToken.None ? GetQueryResponse(request) : GetQueryResponse(request, cancellationToken);
            }
            catch (WebException wex)
            {
                // Only WebException and SecurityException are mapped to a response; other
                // exceptions from building the URI propagate.
                return new InfinityApiQueryResponse()
                {
                    ErrorMsg = wex.Message,
                    ExceptionStatus = wex.Status
                };
            }
            catch (SecurityException secEx)
            {
                return new InfinityApiQueryResponse()
                {
                    ErrorMsg = secEx.Message,
                    ExceptionStatus = WebExceptionStatus.UnknownError
                };
            }

            return CreateInfinityApiResponse(responseText);
        }

        /// <summary>
        /// Creates a web request instance
        /// </summary>
        /// <param name="uri">uri of the request</param>
        /// <param name="webProxy">web proxy of the request, if any</param>
        /// <returns>WebRequest instance</returns>
        private HttpWebRequest CreateWebRequest(Uri uri, IWebProxy webProxy)
        {
            var webRequest = (HttpWebRequest) WebRequest.Create(uri);
            webRequest.Method = RequestType;
            // This sets the Content-Type header literally to the string "Content-Type".
            webRequest.ContentType = "Content-Type";
            webRequest.CachePolicy = new RequestCachePolicy(RequestCacheLevel);
            webRequest.Proxy = webProxy;
            // The indexer replaces any existing value of the header, unlike Headers.Add.
            webRequest.Headers[AuthHeader] = ApiKey;
            return webRequest;
        }

        /// <summary>
        /// Creates a web request based on the hashes provided
        /// </summary>
        /// <param name="hashes">array of hashes to be queried in the Sydaro cloud</param>
        /// <param name="uriString">Base URL of the Sydaro API endpoint</param>
        /// <param name="options">Valid options are 1 (commonly seen information), 2 (extended information)</param>
        /// <param name="webProxy">web proxy of the request, if any</param>
        /// <returns>WebRequest instance</returns>
        private HttpWebRequest CreateQuery(ICollection<string> hashes, string uriString, QueryOptions options, IWebProxy webProxy)
        {
            if (hashes == null)
            {
                throw new ArgumentNullException(nameof(hashes));
            }
            if (hashes.Count < 1 || hashes.Count > MAX_NUM_HASHES)
            {
                throw new ArgumentOutOfRangeException(nameof(hashes), hashes.Count, $"Infinity API only supports 1-{MAX_NUM_HASHES} hashes per request");
            }
            // Hashes are joined with commas and then HTML-encoded rather than URL-encoded, so the
            // encoding only changes characters that are special in HTML.
            string encodedHashes = HttpUtility.HtmlEncode(string.Join(",", hashes.ToArray()));
            StringBuilder queryStringBuilder = new StringBuilder($"q?h={encodedHashes}");
            // Each flag appends its own query parameter, so flags can be combined.
            if ((options & QueryOptions.Classifiers) == QueryOptions.Classifiers)
            {
                queryStringBuilder.Append("&c=all");
            }
            if ((options & QueryOptions.ExtendedInfo) == QueryOptions.ExtendedInfo)
            {
                queryStringBuilder.Append("&e=1");
            }
            if ((options & QueryOptions.ModelStats) == QueryOptions.ModelStats)
            {
                queryStringBuilder.Append("&m=1");
            }
            // As with uploads, the base URI must end with a slash.
            return CreateWebRequest(new Uri(uriString + queryStringBuilder), webProxy);
        }

        /// <summary>
        /// Returns the response of a query
        /// </summary>
        /// <param name="request">WebRequest instance</param>
        /// <returns>a string containing the raw response from the server</returns>
        private static string GetQueryResponse(WebRequest request)
        {
            try
            {
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                    return reader.ReadToEnd();
            }
            catch (WebException ex)
            {
                _log.Error(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Gets the query response with a token for cancellation
        /// </summary>
        /// <param name="request">WebRequest instance</param>
        /// <param name="token">a token to signal a timeout operation to cancel</param>
        /// <returns>a string containing the raw response from the server</returns>
        private static string GetQueryResponse(WebRequest request, CancellationToken token)
        {
            var responseAsync = request.GetResponseAsync();

            try
            {
                try
                {
                    // Wait returns false after request.Timeout ms; the request is then aborted and
                    // reported as a timeout WebException.
                    if (false == responseAsync.Wait(request.Timeout, token))
                    {
                        request.Abort();
                        throw new WebException("Request timed out.", WebExceptionStatus.Timeout);
                    }
                }
                catch (OperationCanceledException)
                {
                    // After an abort, waiting on the task makes it fault with the abort's
                    // WebException, wrapped in an AggregateException.
                    request.Abort();
                    responseAsync.Wait();
                }
            }
            catch (AggregateException ex)
            {
                ex.Handle(x =>
                {
                    // Every inner exception is rethrown, so the first one, usually a WebException,
                    // reaches QueryScores, where the catch turns it into an error response.
                    throw x;
                });
            }


            using (var reader = new StreamReader(responseAsync.Result.GetResponseStream() ?? throw new NullReferenceException("Unexpected null response stream")))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Creates the Query Response by decoding the raw string from the response and determines if there were any errors
        /// and sets the properties accordingly
        /// </summary>
        /// <param name="responseText">raw response string from the web query call</param>
        /// <returns>Returns a QueryResponse with populated data given by the response</returns>
        private static InfinityApiQueryResponse CreateInfinityApiResponse(string responseText)
        {
            Dictionary<string, QueryResponse> rawData;
            try
            {
                // Malformed JSON becomes an error response instead of an exception.
                rawData = DeserializeQueryResponse(responseText);
            }
            catch (System.Exception ex)
            {
                // ExceptionStatus is left at its default value of Success here, so ErrorMsg is the
                // only sign of the failure.
                _log.Error(ex.Message);
                return new InfinityApiQueryResponse()
                {
                    ErrorMsg = ex.Message
                };
            }
            return CreateInfinityApiResponse(rawData);
        }

        /// <summary>
        /// Creates the InfinityApiResponse given a dictionary of query responses that correspond to the Sha256 hashes provided from the dictionary.
        /// </summary>
        /// <param name="rawData">dictionary containing the deserialized response from the server</param>
        /// <returns>returns a populated instance of QueryResponse</returns>
        private static InfinityApiQueryResponse CreateInfinityApiResponse(Dictionary<string, QueryResponse> rawData)
        {
            var response = new InfinityApiQueryResponse();
            // An empty response body deserializes to null and adds no responses.
            foreach (KeyValuePair<string, QueryResponse> item in rawData ?? new Dictionary<string, QueryResponse>())
            {
                QueryResponse infinityResponse = item.Value;
                // The dictionary key is copied into Sha256Hash even when the queried hash was
                // SHA-1.
                infinityResponse.Sha256Hash = item.Key;
                response.Responses.Add(infinityResponse);
            }
            return response;
        }

        /// <summary>
        /// Deserializes and validates the string response from the query response
        /// </summary>
        /// <param name="responseText">The returned response from the sydaro cloud in string form to be deserialize</param>
        /// <returns>Returns a dictionary of queryresponses to be mapped onto the Public API response object</returns>
        private static Dictionary<string, QueryResponse> DeserializeQueryResponse(string responseText)
        {
            try
            {
                return JsonConvert.DeserializeObject<Dictionary<string, QueryResponse>>(responseText);
            }
            catch (System.Exception ex)
            {
                _log.Error(ex.Message);
                throw;
            }
        }
    }
}
