using System;

namespace Sydaro.Foundations.WebClient.Api.InfinityApiQuery
{
    /// <summary>
    /// Extra information to ask for with a query; flags can be combined.
    /// </summary>
    [Flags]
    public enum QueryOptions
    {
        Default = 0,
        Classifiers = 1,
        ExtendedInfo = 2,
        ModelStats = 4
    }
}
