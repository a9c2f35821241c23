using System.Collections.Generic;

namespace Sydaro.Foundations.WebClient.Api.InfinityApiQuery
{
    /// <summary>
    /// A single hash response
    /// </summary>
    public interface IQueryResponse
    {
        /// <summary>
        /// Only returned if status != OK, explains what the error is
        /// </summary>
        string ErrorMsg { get; }

        /// <summary>
        /// Provided Hash for which Safety was requested
        /// </summary>
        string Sha256Hash { get; }

        /// <summary>
        /// Three possible values: OK, NOTFOUND, INVALIDHASH
        /// </summary>
        QueryStatus StatusCode { get; }

        /// <summary>
        /// The overall score for the file.
        /// </summary>
        float GeneralScore { get; }

        /// <summary>
        /// Only returned if status == INVALIDHASH, explains what was invalid about the hash
        /// </summary>
        string Error { get; }

        /// <summary>
        /// The confirm code to use with the upload API call for this hash.
        /// </summary>
        string ConfirmCode { get; }

        /// <summary>
        /// Optional heuristic scores by classifier name.
        /// </summary>
        IDictionary<string, float> Classifiers { get; }

        /// <summary>
        /// Optional sha256, sha1 and md5 of the file.
        /// </summary>
        IDictionary<string, string> Hashes { get; }

        /// <summary>
        /// Optional models consulted in computing the general score.
        /// </summary>
        IDictionary<string, float> Models { get; }
    }
}
