using System.Collections.Generic;
using System.Net;

namespace Sydaro.Foundations.WebClient.Api.InfinityApiQuery
{
    /// <summary>
    /// Result of a score query: one response per queried hash, or an error.
    /// </summary>
    public interface IInfinityApiQueryResponse
    {
        /// <summary>
        /// Web Exception Status of the response
        /// </summary>
        WebExceptionStatus ExceptionStatus { get; }

        /// <summary>
        /// Error message, if any
        /// </summary>
        string ErrorMsg { get; }

        /// <summary>
        /// Returns 1 or more IQueryResponse
        /// </summary>
        IList<IQueryResponse> Responses { get; }
    }
}
