using Sydaro.Foundations.WebClient.Api;

namespace Sydaro.Foundations.WebClient
{
    /// <summary>
    /// Factory for the public client types; every method only constructs an object, so no network
    /// or share access happens here.
    /// </summary>
    public static class WebClientFactory
    {
        /// <summary>
        /// Create a query request instance which can be used for querying the Sydaro Cloud for 32 character hashes
        /// </summary>
        /// <param name="apiKey">The Sydaro API key to use</param>
        /// <param name="uri">The Base URI of the Sydaro API endpoint</param>
        /// <returns>An instance of IInfinityApiQuery which can be used for querying the Sydaro Cloud</returns>
        public static Api.IInfinityApiQuery CreateInfinityApiQuery(string apiKey, string uri = "")
        {
            // An empty uri keeps the built-in endpoint of the query client.
            return new InfinityApiQuery.QueryInfinityPublicApi(apiKey, uri);
        }

        /// <summary>
        /// Create an Upload request for the Sydaro Public API. Used to send objects for analysis.
        /// </summary>
        /// <param name="apiKey">Sydaro API Key</param>
        /// <param name="bitrateKbps">
        /// If operating on a restricted bandwidth network, this will limit the outbound
        /// traffic on the API. For unlimited values, use 0.
        /// </param>
        /// <param name="uri">The Base URI of the Sydaro API endpoint</param>
        /// <returns>An instance of the IInfinityApiUpload</returns>
        public static Api.IInfinityApiUpload CreateInfinityApiUpload(string apiKey, uint bitrateKbps = 0, string uri = "")
        {
            // Note the argument order differs from this method's signature: the uri comes before
            // the bit rate. An out-of-range bit rate throws here through the FileTransfer setter.
            return new InfinityApiUpload.PutInfinityPublicApi(apiKey, uri, bitrateKbps);
        }

        public static Api.IFileUpload CreateFileUpload(uint bitrateKbps = 0)
        {
            // A bit rate of zero means the transfer is not throttled.
            return new FileUpload.FileUpload(bitrateKbps);
        }

        public static Api.IFileDownload CreateFileDownload(uint bitrateKbps = 0)
        {
            return new FileDownload.FileDownload(bitrateKbps);
        }
    }
}
