using System.Net;
using NodaTime;

namespace Sydaro.Foundations.WebClient.Api
{
    /// <summary>
    /// Result of an upload, download or share operation.
    /// </summary>
    public interface IWebClientResponse
    {
        /// <summary>
        /// http status of the response
        /// </summary>
        HttpStatusCode StatusCode { get; }

        /// <summary>
        /// Web Exception Status of the response
        /// </summary>
        WebExceptionStatus ExceptionStatus { get; }

        /// <summary>
        /// True when the transfer finished with status OK or Accepted and no web exception status.
        /// </summary>
        bool IndicatesSuccess { get; }

        /// <summary>
        /// Error Message
        /// </summary>
        string ErrorMsg { get; }

        /// <summary>
        /// Amount of traffic to transfer
        /// </summary>
        long BytesTransferred { get; }

        /// <summary>
        /// Computed Duration of the transfer
        /// </summary>
        Duration TransferDuration { get; }

        /// <summary>
        /// True if the transfer is complete
        /// </summary>
        bool Finished { get; }
    }
}
