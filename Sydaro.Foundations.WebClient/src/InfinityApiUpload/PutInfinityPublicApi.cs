using System.Collections.Generic;
using System.IO.Compression;
using System.Net;
using System.Web;
using Newtonsoft.Json;
using NLog;
using System;
using System.IO;
using System.Net.Cache;
using System.Threading;
using Sydaro.Foundations.WebClient.Api;
using Sydaro.Foundations.WebClient.Api.InfinityApiUpload;

namespace Sydaro.Foundations.WebClient.InfinityApiUpload
{
    /// <summary>
    /// Uploads one gzip-compressed stream per PUT request, throttled by the inherited BitRateKbps.
    /// </summary>
    class PutInfinityPublicApi : FileTransfer, IInfinityApiUpload
    {
        /// <summary>
        /// Logger instance for all writes done through this class
        /// </summary>
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// HTTP Uri for the Sydaro API endpoint
        /// </summary>
        public string Uri { get; } = "https://api.vendor.example/apiv2.2/";

        /// <summary>
        /// Web proxy settings, if any
        /// </summary>
        private IWebProxy WebProxy { get; set; }

        /// <summary>
        /// Sydaro API Key
        /// </summary>
        private string ApiKey { get; }

        /// <summary>
        /// The authentication header used by the Sydaro API
        /// </summary>
        private string AuthHeader { get; } = "X-IAUTH";

        /// <summary>
        /// Since we're working with compressed file streams, the content type
        /// must be set accordingly
        /// </summary>
        private string UnencodedContentType { get; } = "application/xgzip";

        /// <summary>
        /// Construct an instance of the PutInfinityPublicApi object for outbound file uploads.
        /// </summary>
        /// <param name="apiKey">Sydaro API Key</param>
        /// <param name="uri">Base URL (default: the public API endpoint)</param>
        /// <param name="bitRate">
        /// The desired outbound data rate in kilobits/sec (KBps)
        /// </param>
        public PutInfinityPublicApi(string apiKey, string uri, uint bitRate)
        {
            // Invalid rates throw here, before any request is built.
            BitRateKbps = bitRate;
            if (!string.IsNullOrEmpty(uri))
                Uri = uri;
            ApiKey = apiKey;
        }

        /// <summary>
        /// Base PutFile method. Performs an outbound file upload to the Sydaro Cloud
        /// </summary>
        /// <param name="absoluteFilePath">Absolute (not relative) path to the file to be sent to Sydaro</param>
        /// <param name="confirmCode">
        /// 16-character confirm code, as retrieved by the web GUI or returned by this API on a previous
        /// submission
        /// </param>
        /// <param name="webProxy">Optional web proxy details</param>
        /// <param name="cancellationToken">a token to signal a timeout operation to cancel</param>
        /// <returns>An IInfinityApiPutResponse instance</returns>
        public IInfinityApiPutResponse
            PutFile(string absoluteFilePath, string confirmCode, IWebProxy webProxy = null, CancellationToken cancellationToken = new CancellationToken())
        {
            if (string.IsNullOrEmpty(absoluteFilePath))
                throw new ArgumentException("absoluteFilePath");

            if (!File.Exists(absoluteFilePath))
                throw new FileNotFoundException(absoluteFilePath);

            if (string.IsNullOrEmpty(confirmCode))
                throw new ArgumentException("confirmCode");

            // The file is opened with FileShare.Read so other readers are not blocked, and it
            // stays open until the upload returns.
            using (
                var file = new FileStream(absoluteFilePath, FileMode.Open, FileAccess.Read,
                    FileShare.Read))
            {
                return PutFile(file, confirmCode, webProxy, cancellationToken);
            }
        }

        /// <summary>
        /// Base PutFile method for streams. Performs an outbound file upload to the Sydaro Cloud
        /// </summary>
        /// <param name="fileStream">Incoming filestream to be sent to Sydaro</param>
        /// <param name="confirmCode">
        /// 16-character confirm code, as retrieved by the web GUI or returned by this API on a previous
        /// submission
        /// </param>
        /// <param name="webProxy">Optional web proxy details</param>
        /// <param name="cancellationToken">a token to signal a timeout operation to cancel</param>
        /// <returns>An IInfinityApiPutResponse instance</returns>
        public IInfinityApiPutResponse
            PutFile(Stream fileStream, string confirmCode, IWebProxy webProxy = null, CancellationToken cancellationToken = new CancellationToken())
        {
            if (fileStream == null)
                throw new ArgumentNullException(nameof(fileStream));

            if (string.IsNullOrEmpty(confirmCode))
                throw new ArgumentException("confirmCode");

            string responseText;
            Dictionary<string, PutResponse> responses;
            TransferStatistics fileTransferStatistics;
            try
            {
                // The proxy is stored on the instance, so concurrent calls on one object can see
                // each other's proxy.
                WebProxy = webProxy;
                var request = CreateWebRequest(Uri, confirmCode);
                // The body must be fully written and the request stream closed before asking for
                // the response.
                fileTransferStatistics = CompressFile(fileStream, request, cancellationToken);

                responseText = GetPutResponse(request);
                responses = DeserializePutResponse(responseText);
            }
            catch (WebException wex)
            {
                // The response is null for failures with no HTTP reply, such as DNS or connect
                // errors; the status then defaults to OK, so ExceptionStatus is the field to
                // check.
                HttpWebResponse response = (HttpWebResponse) wex.Response;
                return new InfinityApiPutResponse(){
                    ErrorMsg = wex.Message,
                    ExceptionStatus = wex.Status,
                    StatusCode = response?.StatusCode ?? HttpStatusCode.OK
                };
            }
            catch (System.Exception ex)
            {
                return new InfinityApiPutResponse()
                {
                    ErrorMsg = ex.Message,
                    ExceptionStatus = WebExceptionStatus.UnknownError
                };
            }

            var putResponse = fileTransferStatistics != null
                ? new InfinityApiPutResponse(fileTransferStatistics.BytesTransferred,
                    fileTransferStatistics.TransferDuration) { Finished = fileTransferStatistics.TransferFinished }
                : new InfinityApiPutResponse();
            // An empty reply body deserializes to null and adds no confirm codes.
            foreach (KeyValuePair<string, PutResponse> item in responses ?? new Dictionary<string, PutResponse>())
            {
                putResponse.ConfirmCodes.Add(item.Key, item.Value);
            }

            return putResponse;
        }

        /// <summary>
        /// Compresses the file steaming it to the request.
        /// </summary>
        /// <param name="fileStream"></param>
        /// <param name="request"></param>
        /// <param name="cancellationToken">a token to signal a timeout operation to cancel</param>
        /// <returns>Returns the transfer statistics if sending and compressing data was successful otherwise it will throw an exception</returns>
        private TransferStatistics CompressFile(Stream fileStream, WebRequest request, CancellationToken cancellationToken)
        {
            // leaveOpen=true stops the GZip stream from closing the request stream, which the
            // outer using then closes. The GZip stream is disposed first, which writes the gzip
            // trailer before the request stream closes.
            using (var requestStream = request.GetRequestStream())
            using (var compStream = new GZipStream(requestStream, CompressionMode.Compress, true))
            {
                // The throttle measures uncompressed bytes read from the source, not bytes on the
                // wire.
                return WebThrottle.CopyStreamWithThrottle(fileStream, compStream, BitRateKbps, cancellationToken);
            }
        }

        /// <summary>
        /// Creates the WebRequest object based on the parameters provided
        /// </summary>
        /// <param name="uriString">Base address of the Sydaro API endpoint</param>
        /// <param name="confirmCode">
        /// 16-character confirm code, as retrieved by the web GUI or returned by this API on a previous
        /// submission
        /// </param>
        /// <returns>A WebRequest instance</returns>
        private HttpWebRequest CreateWebRequest(string uriString, string confirmCode)
        {
            // The base URI must end with a slash, because the path is joined by plain
            // concatenation.
            string url = uriString + "u/" + confirmCode;
            _log.Debug("Uri=" + url);
            
            var webRequest = (HttpWebRequest) WebRequest.Create(new System.Uri(url));
            webRequest.Method = "PUT";
            webRequest.ContentType = UnencodedContentType;
            webRequest.CachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
            webRequest.Proxy = WebProxy;
            // Expect100Continue lets the server reject bad credentials before the body is sent.
            webRequest.ServicePoint.Expect100Continue = true;
            webRequest.Headers.Add(AuthHeader, ApiKey);
            return webRequest;
        }

        /// <summary>
        /// Retrieves a response from the Sydaro Cloud
        /// </summary>
        /// <param name="request">web request object to be sent</param>
        /// <returns>Raw string from the response in JSON format</returns>
        private string GetPutResponse(HttpWebRequest request)
        {
            // This asks for the request stream a second time after it was closed in CompressFile.
            if (request.GetRequestStream() == null)
            {
                throw new ArgumentNullException(nameof(WebRequest.GetRequestStream)); // could not find proper exception being thrown so just in case we put this
            }
            
            try
            {
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                    return reader.ReadToEnd();
            }
            catch (WebException wex)
            {
                HttpWebResponse response = (HttpWebResponse) wex.Response;
                _log.Error($"Response: {response?.StatusCode}; Message: {wex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Deserializes the HTTP response from the Sydaro Cloud as a dictionary object.
        /// </summary>
        /// <param name="responseText">The original raw text from the Cloud in JSON</param>
        /// <returns>Returns a dictionary containing the response from Sending the Data including the Confirm Codes</returns>
        private static Dictionary<string, PutResponse> DeserializePutResponse(string responseText)
        {
            try
            {
                // Keys of the reply are hashes mapping to per-file results; for an empty body this
                // returns null rather than throwing.
                return JsonConvert.DeserializeObject<Dictionary<string, PutResponse>>(responseText);
            }
            catch (System.Exception ex)
            {
                _log.Error(ex.Message);
                throw;
            }
        }
    }
}
