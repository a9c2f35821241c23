using System.Net;
using System.Threading;

namespace Sydaro.Foundations.WebClient.Api
{
    /// <summary>
    /// Downloads a file from a file or web source.
    /// </summary>
    public interface IFileDownload
    {
        /// <summary>
        /// Copies the source into the destination path; an unfinished copy is removed.
        /// </summary>
        IWebClientResponse DownloadFile(string uriSource, string destinationPath, IWebProxy iWebProxy, CancellationToken cancellationToken);
    }
}
