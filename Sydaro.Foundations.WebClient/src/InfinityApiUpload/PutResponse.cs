/*
 * Holds one entry of an upload reply; PutInfinityPublicApi deserializes the reply with Json.NET
 * into a dictionary of these, keyed by string.
 */
using Sydaro.Foundations.WebClient.Api.InfinityApiUpload;
using Newtonsoft.Json;

namespace Sydaro.Foundations.WebClient.InfinityApiUpload
{
    public class PutResponse : IPutResponse
    {
        #region Public properties

        public string Status { get; set; }

        public PutResponseStatus StatusCode { get; set; }

        public string Error { get; set; }

        #endregion
    }
}
