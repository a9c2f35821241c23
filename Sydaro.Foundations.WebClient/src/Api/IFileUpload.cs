using System.IO;
using System.Net;
using System.Threading;

namespace Sydaro.Foundations.WebClient.Api
{
    /// <summary>
    /// Uploads a file to a file, http(s), sftp, smb or S3 destination.
    /// </summary>
    public interface IFileUpload
    {
        /// <summary>
        /// Uploads the file at an absolute path into the destination given by the uri.
        /// </summary>
        IWebClientResponse PutFile(string absoluteFilePath, string uri, IWebProxy iWebProxy = null, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Uploads a stream under the file name into the destination given by the uri.
        /// </summary>
        IWebClientResponse PutFile(Stream fileStream, string fileName, string uriString, IWebProxy iWebProxy = null, CancellationToken cancellationToken = default(CancellationToken));
    }
}
