using System;
using System.IO;
using System.Threading;

namespace Sydaro.Foundations.WebClient.Api.Smb
{
    /// <summary>
    /// A session to an SMB host; disposing it closes the session.
    /// </summary>
    public interface ISupportSmb : IDisposable
    {
        bool IsConnectionOpen { get; }

        IWebClientResponse OpenConnectionToHost(Uri destinationUri);

        IWebClientResponse CopyFile(Uri destinationUri, Stream sourceFileStream, uint bitRateKbps, CancellationToken cancellationToken);
    }
}
