namespace Sydaro.Foundations.WebClient.Api.InfinityApiUpload
{
    /// <summary>
    /// Result of an upload for one hash.
    /// </summary>
    public interface IPutResponse
    {
        /// <summary>
        /// Raw status text as sent by the service.
        /// </summary>
        string Status { get; }

        PutResponseStatus StatusCode { get; }

        string Error { get; }
    }
}
