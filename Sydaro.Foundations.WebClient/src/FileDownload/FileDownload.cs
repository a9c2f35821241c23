/*
 * Downloads the resource at an absolute URI to a local path, reading file URIs straight from disk
 * and any other scheme through System.Net.WebClient. Both paths copy through
 * WebThrottle.CopyStreamWithThrottle at the BitRateKbps given to the constructor, and they build
 * the WebClientResponse from the TransferFinished flag of the statistics it returns: OK when the
 * copy finished, SeeOther when it did not, or the HTTP status carried by a WebException. Whenever
 * no statistics came back or the copy did not finish, the destination file is deleted. Bad
 * arguments are thrown; transfer failures come back inside the response.
 */
using NLog;
using System;
using System.IO;
using System.Net;
using System.Threading;
using Sydaro.Foundations.WebClient.Api;

namespace Sydaro.Foundations.WebClient.FileDownload
{
    /// <summary>
    /// Each call opens and disposes its own streams, so no transfer state is kept between
    /// downloads; only the inherited BitRateKbps is shared.
    /// </summary>
    internal class FileDownload : FileTransfer, IFileDownload
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// In milliseconds, so 300000 allows five minutes for each read from the response stream;
        /// it is applied only where the stream supports timeouts.
        /// </summary>
        private const int ReadTimeout = 300000;
        /// <summary>
        /// Buffer size of the destination file stream and the local source file stream; it equals
        /// FileBounds.DOWNLOAD_MAX_SIZE, though neither refers to the other.
        /// </summary>
        private const int MaxBufferSizeBytes = 81920;

        private class WebClientWithTimeout : System.Net.WebClient
        {
            /// <summary>
            /// Returns the base request unchanged, so requests keep the System.Net.WebClient
            /// defaults; the only timeout set is ReadTimeout on the response stream.
            /// </summary>
            protected override WebRequest GetWebRequest(Uri address)
            {
                return base.GetWebRequest(address);
            }
        }

        public FileDownload(uint bitRateKbps)
        {
            BitRateKbps = bitRateKbps;
        }

        /// <summary>
        /// Argument checks throw before any I/O starts; after that every failure is reported in the
        /// returned response.
        /// </summary>
        public IWebClientResponse DownloadFile(string uriSource, string destinationPath, IWebProxy iWebProxy, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(uriSource))
                throw new ArgumentException("uriSource is null or empty", "uriSource");
            if (string.IsNullOrEmpty(destinationPath))
                throw new ArgumentException("destinationPath is null or empty", "destinationPath");

            Uri sourceUri;
            if (!Uri.TryCreate(uriSource, UriKind.Absolute, out sourceUri))
                throw new ArgumentException("Invalid Uri", uriSource);

            IWebClientResponse response;
            var scheme = sourceUri.Scheme.ToLower();
            // Every scheme other than file, such as http, https or ftp, goes through
            // System.Net.WebClient.
            if (scheme == "file")
            {
                response = DownloadLocalFile(destinationPath, sourceUri, cancellationToken);
            }
            else
            {
                response = DownloadViaWebRequest(destinationPath, sourceUri, iWebProxy, cancellationToken);
            }

            return response;
        }

        private WebClientResponse DownloadViaWebRequest(string destinationPath, Uri sourceUri, IWebProxy webProxy, CancellationToken cancellationToken)
        {
            WebClientResponse webClientResponse;
            TransferStatistics stats = null;
            using (var client = new WebClientWithTimeout())
            {
                try
                {
                    client.Proxy = webProxy;
                    // OpenRead sends the request and throws WebException for an error status, so
                    // the catch below handles HTTP failures as well as network ones.
                    using (var responseStream = client.OpenRead(sourceUri))
                    {
                        if (responseStream != null && responseStream.CanTimeout)
                            responseStream.ReadTimeout = ReadTimeout;

                        // File.Create truncates any file already at destinationPath, and the
                        // finally block deletes that path after a failed or cancelled copy, so an
                        // earlier file there is lost when the download fails.
                        using (var fileStream = File.Create(destinationPath, MaxBufferSizeBytes))
                        {
                            stats = WebThrottle.CopyStreamWithThrottle(responseStream, fileStream, BitRateKbps, cancellationToken);
                            // SeeOther marks a copy that stopped before the end, such as one
                            // cancelled through the token; the finally block then deletes the
                            // partial file.
                            webClientResponse = new WebClientResponse(stats.TransferFinished ? HttpStatusCode.OK : HttpStatusCode.SeeOther, stats);
                        }
                    }
                }
                catch (WebException we)
                {
                    // With tracing on, the whole exception is logged at Trace level; otherwise
                    // only its message is logged, at Error level.
                    if (_log.IsTraceEnabled)
                        _log.Trace(we);
                    else
                        _log.Error(we.Message);

                    // An ftp error carries an FtpWebResponse, which has no HTTP status.
                    var result = HttpStatusCode.SeeOther;
                    var resp = we.Response as HttpWebResponse;
                    if (resp != null)
                        result = resp.StatusCode;

                    webClientResponse = new WebClientResponse(stats)
                    {
                        ErrorMsg = we.Message,
                        ExceptionStatus = we.Status,
                        StatusCode = result
                    };
                }
                catch (Exception e)
                {
                    if (_log.IsTraceEnabled)
                        _log.Trace(e);
                    else
                        _log.Error(e.Message);

                    // No status code is set here, and stats is still null when the failure
                    // happened before or inside the copy.
                    webClientResponse = new WebClientResponse(stats) { ErrorMsg = e.Message };
                }
                finally
                {
                    // remove incomplete files
                    if (stats == null || !stats.TransferFinished)
                    {
                        // This block also runs after success, and the check above keeps a finished
                        // file. A failed delete is swallowed so it cannot replace the response
                        // already built.
                        if (File.Exists(destinationPath))
                        {
                            try
                            {
                                File.Delete(destinationPath);
                            }
                            catch (Exception)
                            {
                                // ignored
                            }
                        }
                    }
                }

            }

            return webClientResponse;
        }

        private WebClientResponse DownloadLocalFile(string destinationPath, Uri sourceUri, CancellationToken cancellationToken)
        {
            // A missing source returns before the destination is opened, so nothing at
            // destinationPath is created or removed.
            if (!File.Exists(sourceUri.LocalPath))
            {
                return new WebClientResponse { StatusCode = HttpStatusCode.SeeOther, ErrorMsg = "Source file " + sourceUri.LocalPath + " not found" };
            }

            WebClientResponse response;
            TransferStatistics stats = null;
            try
            {
                // The destination is created before the source is opened; if opening the source
                // throws, stats stays null and finally deletes the empty file just created.
                using (var destinationFileStream = new FileStream(destinationPath, FileMode.Create))
                {
                    using (var sourceFileStream = new FileStream(sourceUri.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read, MaxBufferSizeBytes))
                    {
                        stats = WebThrottle.CopyStreamWithThrottle(sourceFileStream, destinationFileStream, BitRateKbps, cancellationToken);
                    }
                }

                // A cancelled copy is not OK; the finally block deletes what it left.
                response = new WebClientResponse(stats.TransferFinished ? HttpStatusCode.OK : HttpStatusCode.SeeOther, stats);
            }
            catch (Exception e)
            {
                response = new WebClientResponse(HttpStatusCode.SeeOther, stats) { ErrorMsg = e.Message };
            }
            finally
            {
                // remove incomplete files
                if (stats == null || !stats.TransferFinished)
                {
                    if (File.Exists(destinationPath))
                    {
                        try
                        {
                            File.Delete(destinationPath);
                        }
                        catch (Exception)
                        {
                            // ignored
                        }
                    }
                }
            }

            return response;
        }
    }
}
