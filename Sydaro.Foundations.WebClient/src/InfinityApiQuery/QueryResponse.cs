using System.Collections.Generic;
using Sydaro.Foundations.WebClient.Api.InfinityApiQuery;

namespace Sydaro.Foundations.WebClient.InfinityApiQuery
{
    /// <summary>
    /// A single hash response
    /// </summary>
    public class QueryResponse : IQueryResponse
    {
        #region Public Properties

        /// <summary>
        ///     Only returned if status != OK, explains what the error is
        /// </summary>
        public string ErrorMsg { get; set; }

        /// <summary>
        ///     Provided Hash for which Safety was requested
        /// </summary>
        public string Sha256Hash { get; set; }

        /// <summary>
        ///     Three possible values: OK, NOTFOUND, INVALIDHASH
        /// </summary>
        public QueryStatus StatusCode { get; set; }

        /// <summary>
        ///     The overall Labs score for the file.
        /// </summary>
        public float GeneralScore { get; set; }

        /// <summary>
        ///     Only returned if status == INVALIDHASH, explains what was invalid about the hash
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        ///     Returns the confirmCode for this hash. User can use the confirmCode with the upload API call if they are
        ///     interested in uploading.
        ///     Only submit if you are accessing files you are authorized to send upstream and where you wish to request analysis
        ///     from Sydaro Labs.
        ///     Upload API can be accessed from the documentation endpoint.
        /// </summary>
        public string ConfirmCode { get; set; }

        /// <summary>
        ///     Optional, parameters passed to query api tell the API to return specific heuristic scores from Sydaro Labs.
        /// </summary>
        public IDictionary<string, float> Classifiers { get; set; }

        /// <summary>
        ///     Optional, containing one of 3 values . (‘sha256’, ‘sha1’, ‘md5’) Represent a slot number 0,1, and 2
        ///     only one of these hashes will return with the query api
        /// </summary>
        public IDictionary<string, string> Hashes { get; set; }

        /// <summary>
        ///     Optional. This parameter specifies which models were consulted in computing the general score. SydaroPROTECT
        ///     automatically consults the best model it can, all models, or a single model file as appropriate.
        /// </summary>
        public IDictionary<string, float> Models { get; set; }


        #endregion
    }
}
