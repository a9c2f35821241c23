using System.Collections.Generic;
using System.Net;
using System.Threading;
using Sydaro.Foundations.WebClient.Api.InfinityApiQuery;

namespace Sydaro.Foundations.WebClient.Api
{
    /// <summary>
    /// Queries the Sydaro Cloud for the scores of file hashes.
    /// </summary>
    public interface IInfinityApiQuery
    {
        /// <summary>
        /// Returns the score associated with one to 32 hashes.
        /// </summary>
        IInfinityApiQueryResponse QueryScores(ICollection<string> hashes,
            QueryOptions options = QueryOptions.Default, IWebProxy webProxy = null, CancellationToken cancellationToken = new CancellationToken());
    }
}
