using System.Collections.Generic;

namespace Sydaro.Foundations.WebClient.Api.InfinityApiUpload
{
    /// <summary>
    /// Response returned by PUT operation
    /// </summary>
    public interface IInfinityApiPutResponse : IWebClientResponse
    {
        /// <summary>
        /// The IPutResponse(s) by sha256 or sha1
        /// </summary>
        IDictionary<string, IPutResponse> ConfirmCodes { get; }
    }
}
