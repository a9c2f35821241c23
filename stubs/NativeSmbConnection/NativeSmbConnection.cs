// Stand-in for the maker's native wrapper over Windows' SMB session calls, which these machines
// lack. A session "opens" when the URI's host name resolves; no share is mounted, so the UNC path
// that SmbConnection builds (\\host\share\dir\file) is a plain file name in the working directory.
using System;
using System.Net;
using System.Net.Sockets;

namespace Sydaro.Foundations.Native.SmbConnection
{
    /// <summary>
    /// Plain stand-in for the native SMB session wrapper.
    /// </summary>
    public class NativeSmbConnection : IDisposable
    {
        /// <summary>
        /// Opens a session to the host of the URI; false with the resolver's message when the host does not resolve.
        /// </summary>
        public bool OpenConnectionToHost(Uri destinationUri, out string errorMessage)
        {
            try
            {
                Dns.GetHostAddresses(destinationUri.Host);
                errorMessage = null;
                return true;
            }
            catch (SocketException ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Closes the session; the stand-in holds nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
