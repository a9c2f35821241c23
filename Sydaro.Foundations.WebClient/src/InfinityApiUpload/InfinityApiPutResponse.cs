using NodaTime;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using Sydaro.Foundations.WebClient.Api;
using Sydaro.Foundations.WebClient.Api.InfinityApiUpload;

namespace Sydaro.Foundations.WebClient.InfinityApiUpload
{
    /// <summary>
    /// Response returned by PUT operation
    /// </summary>
    public class InfinityApiPutResponse : IInfinityApiPutResponse
    {
        /// <summary>
        /// Returned by the Infinity API with PUT detailing the IPutResponse(s) by sha256 or sha1
        /// </summary>
        public IDictionary<string, IPutResponse> ConfirmCodes { get; set; } = new Dictionary<string, IPutResponse>();

        /// <summary>
        /// http status of the request
        /// </summary>
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;

        /// <summary>
        /// Web Exception Status of the request
        /// </summary>
        public WebExceptionStatus ExceptionStatus { get; set; }

        /// <summary>
        /// Error Message, if any
        /// </summary>
        public string ErrorMsg { get; set; } = "";

        /// <summary>
        /// Construct an instance of InfinityApiPutResponse
        /// </summary>
        public InfinityApiPutResponse() { }

        /// <summary>
        /// Construct an instance of InfinityApiPutResponse
        /// </summary>
        /// <param name="bytesTransferred">Amount of traffic to transfer</param>
        /// <param name="transferDuration">Computed Duration of the transfer</param>
        public InfinityApiPutResponse(long bytesTransferred, Duration transferDuration)
        {
            // Finished is not set by this constructor, so IndicatesSuccess stays false until a
            // caller sets it.
            TransferDuration = transferDuration;
            BytesTransferred = bytesTransferred;
        }

        /// <summary>
        /// Amount of traffic to transfer
        /// </summary>
        public long BytesTransferred { get; }

        /// <summary>
        /// Computed Duration of the transfer
        /// </summary>
        public Duration TransferDuration { get; }

        /// <summary>
        /// True if the transfer is complete
        /// </summary>
        public bool Finished { get; set; }
        /// <summary>
        /// Helper property indicating that the operation was successfully completed.
        /// </summary>
        public bool IndicatesSuccess {
            get {
                // Same rule as WebClientResponse: finished, OK or Accepted, and no exception
                // status.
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
    }
}
