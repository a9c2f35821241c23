using System.Net;
using NodaTime;
using Sydaro.Foundations.WebClient.Api;

namespace Sydaro.Foundations.WebClient
{
    /// <summary>
    /// Instances of this class are returned from all the web based methods in apiV2.
    /// </summary>
    class WebClientResponse : IWebClientResponse
    {
        /// <summary>
        /// Construct an instance of WebClientResponse
        /// </summary>
        public WebClientResponse() { }

        /// <summary>
        /// Construct an instance of WebClientResponse
        /// </summary>
        /// <param name="status">operation result</param>
        public WebClientResponse(HttpStatusCode status)
        {
            StatusCode = status;
        }

        /// <summary>
        /// Construct an instance of WebClientResponse
        /// </summary>
        /// <param name="status">operation result</param>
        /// <param name="transferStatistics">information on the size and duration of the transfer</param>
        public WebClientResponse(HttpStatusCode status, TransferStatistics transferStatistics)
        {
            // The status is kept even when no statistics are given, in which case Finished stays
            // false and IndicatesSuccess can never be true.
            StatusCode = status;
            if (transferStatistics == null)
                return;

            TransferDuration = transferStatistics.TransferDuration;
            BytesTransferred = transferStatistics.BytesTransferred;
            Finished = transferStatistics.TransferFinished;
        }

        /// <summary>
        /// http status of the response
        /// </summary>
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;

        /// <summary>
        /// Web Exception Status of the response
        /// </summary>
        public WebExceptionStatus ExceptionStatus { get; set; }

        /// <summary>
        /// Helper property indicating that the operation was successfully completed.
        /// </summary>
        public bool IndicatesSuccess
        {
            get
            {
                // Success needs all three conditions: the transfer finished, the status is OK or
                // Accepted, and no web exception status was recorded. The default ExceptionStatus
                // is Success, since that is the zero value of the enum.
                if (Finished)
                {
                    if (StatusCode == HttpStatusCode.Accepted ||
                        StatusCode == HttpStatusCode.OK)
                    {
                        return ExceptionStatus == WebExceptionStatus.Success;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Error Message
        /// </summary>
        public string ErrorMsg { get; set; } = "";

        /// <summary>
        /// Construct an instance of WebClientResponse for file transfers
        /// </summary>
        /// <param name="transferStatistics">information on the size and duration of the transfer</param>
        public WebClientResponse(TransferStatistics transferStatistics)
        {
            // With null statistics the response keeps its defaults: status OK but Finished false,
            // so IndicatesSuccess is false.
            if (transferStatistics == null)
                return;

            TransferDuration = transferStatistics.TransferDuration;
            BytesTransferred = transferStatistics.BytesTransferred;
            Finished = transferStatistics.TransferFinished;
        }

        /// <summary>
        /// Amount of traffic to transfer
        /// </summary>
        public long BytesTransferred { get; }

        /// <summary>
        /// Computed Duration of the transfer
        /// </summary>
        public NodaTime.Duration TransferDuration { get; }

        /// <summary>
        /// True if the transfer is complete
        /// </summary>
        public bool Finished { get; set; }
    }
}
