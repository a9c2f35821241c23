namespace Sydaro.Foundations.WebClient.Api.InfinityApiQuery
{
    /// <summary>
    /// Status of a single queried hash.
    /// </summary>
    public enum QueryStatus
    {
        OK,
        NOTFOUND,
        INVALIDHASH
    }
}
