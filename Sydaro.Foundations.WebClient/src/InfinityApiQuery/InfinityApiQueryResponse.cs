using System.Collections.Generic;
using System.Net;
using Sydaro.Foundations.WebClient.Api.InfinityApiQuery;

namespace Sydaro.Foundations.WebClient.InfinityApiQuery
{
    /// <summary>
    /// Representation of Infinity API response
    /// </summary>
    public class InfinityApiQueryResponse  : IInfinityApiQueryResponse
    {
        /// <summary>
        /// Web Exception Status of the response
        /// </summary>
        public WebExceptionStatus ExceptionStatus { get; set; }
        
        /// <summary>
        /// Error message, if any
        /// </summary>
        public string ErrorMsg { get; set; }

        /// <summary>
        /// Returns 1 or more IQueryRespons
        /// </summary>
        public IList<IQueryResponse> Responses { get; set; } = new List<IQueryResponse>();
    }
}
