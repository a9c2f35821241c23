namespace Sydaro.Foundations.WebClient.Api.InfinityApiUpload
{
    /// <summary>
    /// Status of an upload for one hash.
    /// </summary>
    public enum PutResponseStatus
    {
        OK,
        ERROR
    }
}
