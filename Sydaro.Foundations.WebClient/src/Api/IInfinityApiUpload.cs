using System.IO;
using System.Net;
using System.Threading;
using Sydaro.Foundations.WebClient.Api.InfinityApiUpload;

namespace Sydaro.Foundations.WebClient.Api
{
    /// <summary>
    /// Sends files to the Sydaro Cloud for analysis.
    /// </summary>
    public interface IInfinityApiUpload
    {
        /// <summary>
        /// Uploads the file at an absolute path with the confirm code of one of its hashes.
        /// </summary>
        IInfinityApiPutResponse PutFile(string absoluteFilePath, string confirmCode, IWebProxy webProxy = null, CancellationToken cancellationToken = new CancellationToken());

        /// <summary>
        /// Uploads a stream with the confirm code of one of its hashes.
        /// </summary>
        IInfinityApiPutResponse PutFile(Stream fileStream, string confirmCode, IWebProxy webProxy = null, CancellationToken cancellationToken = new CancellationToken());
    }
}
