/*
 * Uploads a local file or a readable stream to a destination URI formed by appending the file
 * name, then dispatches on the result. An sftp URI goes through SSH.NET, smb through SmbConnection
 * and file to a local path. Any other URI goes to the AWS SDK when it names an S3 endpoint, and to
 * an HTTP PUT otherwise. Every route except S3 copies through WebThrottle.CopyStreamWithThrottle
 * at the BitRateKbps set in the constructor; S3 hands the stream to the SDK. Bad arguments and
 * sizes outside FileBounds are thrown, while delivery failures are caught and returned as a
 * WebClientResponse with ErrorMsg set.
 */
using System;
using System.Linq;
using System.IO;
using System.Net;
using System.Threading;
using Amazon.S3.Util;
using Amazon.Runtime;
using Amazon.S3;
using NLog;
using Sydaro.Foundations.WebClient.Api;
using Sydaro.Foundations.WebClient.Smb;
using NodaTime;
using Renci.SshNet;

namespace Sydaro.Foundations.WebClient.FileUpload
{
    /// <summary>
    /// Keeps no per-transfer state; the inherited BitRateKbps set in the constructor is the only
    /// value the upload routes share.
    /// </summary>
    internal class FileUpload : FileTransfer, IFileUpload
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();
        private const int DefaultSftpPort = 22;

        /// <summary>
        /// Gets the content type applied to the request.
        /// </summary>
        /// <value>
        /// The default value is "application/octet-stream".
        /// </value>
        private string UnencodedContentType { get; } = "application/octet-stream";

        /// <summary>
        /// Initializes an instance of the FileUpload object
        /// </summary>
        /// <param name="bitRateKbps">The allowed bitrate in kilobits per second</param>
        public FileUpload(uint bitRateKbps)
        {
            BitRateKbps = bitRateKbps;
        }

        /// <summary>
        /// Opens the file for shared reading, checks its length, and passes the stream together
        /// with the bare file name to the stream overload; the stream is disposed only after that
        /// call returns.
        /// </summary>
        public IWebClientResponse PutFile(string absoluteFilePath, string uri, IWebProxy iWebProxy = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (string.IsNullOrEmpty(absoluteFilePath))
                throw new ArgumentException("absoluteFilePath");
            if (!File.Exists(absoluteFilePath))
                throw new FileNotFoundException(absoluteFilePath);
            using (var fileStream = new FileStream(absoluteFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Both bounds are inclusive: a 15-byte file throws, while 16 bytes or exactly
                // 1000000000 bytes pass. The stream overload repeats this check, so both entry
                // points enforce it.
                if (fileStream.Length < FileBounds.UPLOAD_MIN_FILE_SIZE || fileStream.Length > FileBounds.UPLOAD_MAX_FILE_SIZE)
                    throw new ArgumentException(string.Format("Invalid file size: {0}", fileStream.Length));
                return PutFile(fileStream, Path.GetFileName(absoluteFilePath), uri, iWebProxy, cancellationToken);
            }
        }
        
        /// <summary>
        /// Length is read here and again by the HTTP and S3 routes, so the stream must report its
        /// length; the exception from a stream that cannot escapes, because it is raised before the
        /// try.
        /// </summary>
        public IWebClientResponse PutFile(Stream fileStream, string fileName, string uriString, IWebProxy iWebProxy = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (fileStream == null)
                throw new ArgumentNullException("fileStream");
            if (!fileStream.CanRead)
                throw new ArgumentException(string.Format("Cannot read {0}", fileStream));
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentException("fileName is empty or null", nameof(fileName));
            if (string.IsNullOrEmpty(uriString))
                throw new ArgumentException("uri empty or null", nameof(uriString));

            Uri destinationUri;
            // The file name is appended after one slash, whether or not the base URI ends in "/".
            if (!Uri.TryCreate(uriString.TrimEnd('/') + "/" + fileName, UriKind.Absolute, out destinationUri))
                throw new ArgumentException("Invalid Uri", uriString);

            if (fileStream.Length < FileBounds.UPLOAD_MIN_FILE_SIZE || fileStream.Length > FileBounds.UPLOAD_MAX_FILE_SIZE)
                throw new ArgumentException(string.Format("Invalid file size. {0}", fileStream.Length));

            try
            {
                // An unmatched scheme, such as http or https, falls through to the S3 endpoint
                // test and then to the HTTP PUT.
                switch (destinationUri.Scheme.ToLower())
                {
                    case "sftp":
                        return DeliverFileViaSftp(fileStream, destinationUri, iWebProxy, cancellationToken);
                    case "smb":
                        return DeliverFileViaSmb(fileStream, destinationUri, cancellationToken);
                    case "file":
                        return DeliverLocalFile(fileStream, destinationUri, cancellationToken);
                }

                // Check whether it is an S3 endpoint
                if (AmazonS3Uri.IsAmazonS3Endpoint(destinationUri))
                {
                    return DeliverFileToS3Destination(fileStream, destinationUri, iWebProxy);
                }

                // Assume that this is a basic Uri
                return DeliverFileViaWebRequest(fileStream, destinationUri, iWebProxy, cancellationToken);
            }
            catch (Exception exception)
            {
                // Also catches what the delivery methods throw themselves, such as the S3 parse
                // failure; the response then carries only the message and no status code.
                _log.Error(exception);
                return new WebClientResponse { ErrorMsg = exception.Message };
            }
        }

        /// <summary>
        /// Authenticates with the URI's user info when it is present and anonymously otherwise,
        /// sends one PutObject request and measures its duration. The status comes from S3 on
        /// success or on an AmazonS3Exception; any other failure becomes BadRequest.
        /// </summary>
        private static WebClientResponse DeliverFileToS3Destination(Stream fileStream, Uri destinationUri, IWebProxy iWebProxy)
        {
            // Verify this is an S3 URI
            AmazonS3Uri s3Uri;
            // The parsed URI supplies the bucket, the key and the region used below.
            if (!AmazonS3Uri.TryParseAmazonS3Uri(destinationUri, out s3Uri))
                throw new ArgumentException("S3 Uri does not parse correctly");

            // Set up credentials. If the user name is filled in then we'll use these
            AWSCredentials credentials;
            var builder = new UriBuilder(destinationUri);
            // The access key is read from the user part and the secret from the password part,
            // both percent-decoded, so an encoded "%2F" in the secret is sent as "/".
            var userName = WebUtility.UrlDecode(builder.UserName);
            if (!string.IsNullOrWhiteSpace(userName))
            {
                // Set the access and secret keys
                var password = WebUtility.UrlDecode(builder.Password);
                credentials = new BasicAWSCredentials(userName, password);
            }
            else
            {
                // Use anonymous credentials
                credentials = new AnonymousAWSCredentials();
            }

            // Set up the service configuration
            var config = new AmazonS3Config { RegionEndpoint = s3Uri.Region };
            // GetProxy returns the destination itself when the proxy is bypassed, so a bypassed
            // proxy is not set.
            if (iWebProxy != null && !iWebProxy.IsBypassed(destinationUri))
            {
                // The proxy host and port come from the URI that GetProxy returns, and the proxy
                // credentials are passed to the SDK as they are.
                var proxyUri = iWebProxy.GetProxy(destinationUri);
                config.ProxyCredentials = iWebProxy.Credentials;
                config.ProxyHost = proxyUri.DnsSafeHost;
                config.ProxyPort = proxyUri.Port;
            }

            // Get the IAmazonS3 service
            using (IAmazonS3 s3 = new AmazonS3Client(credentials, config))
            {
                // Create object to return statistics about where the transfer is
                var transferStatistics = new TransferStatistics { TransferFinished = false };

                // Create an error header for the message that will be returned
                var anon = credentials is AnonymousAWSCredentials;
                // For key "a/b.bin" in bucket "bk" this gives "Error anonymously uploading file
                // a/b.bin to S3 bucket bk", or "Error uploading file a/b.bin to S3 bucket bk with
                // credentials".
                string errorHeader = "Error " + (anon ? "anonymously " : string.Empty) + "uploading file " + s3Uri.Key +
                                     " to S3 bucket " + s3Uri.Bucket + (anon ? string.Empty : " with credentials");

                // Build a new PutObjectRequest
                try
                {
                    // The start time and the length are taken before the SDK reads the stream,
                    // because they feed the statistics recorded afterwards.
                    var start = SystemClock.Instance.GetCurrentInstant();
                    var fileLength = fileStream.Length;
                    var putRequest = new Amazon.S3.Model.PutObjectRequest
                    {
                        Key = s3Uri.Key,
                        InputStream = fileStream,
                        BucketName = s3Uri.Bucket
                    };
                    // Blocks on the async call; S3's own errors arrive unwrapped, so the
                    // AmazonS3Exception catch below takes them.
                    var putResponse = s3.PutObjectAsync(putRequest).GetAwaiter().GetResult();
                    // Set only once the put returns without throwing, so every error response
                    // built below still reports TransferFinished as false.
                    transferStatistics.TransferFinished = true;

                    // S3 doesn't report how many bytes were transferred, but we have the file length and transfer start time.
                    transferStatistics.BytesTransferred = fileLength;
                    // The duration is measured by subtracting the start instant from the current
                    // one, so it covers the whole blocking put.
                    transferStatistics.TransferDuration = SystemClock.Instance.GetCurrentInstant() - start;

                    // HTTP response is 200 level if successfully uploaded
                    return new WebClientResponse(putResponse.HttpStatusCode, transferStatistics);
                }
                catch (AmazonS3Exception ae)
                {
                    _log.Error(ae, errorHeader);
                    // Keeps the HTTP status that S3 returned with the error, for example 403 for a
                    // refused request.
                    return new WebClientResponse(ae.StatusCode, transferStatistics) { ErrorMsg = ae.Message };
                }
                catch (Exception e)
                {
                    _log.Error(e, errorHeader);
                    // Any failure that is not an S3 service error, such as a network failure, is
                    // reported as BadRequest.
                    return new WebClientResponse(HttpStatusCode.BadRequest, transferStatistics) { ErrorMsg = e.Message };
                }
            }
        }

        /// <summary>
        /// Streams the body into a PUT request and then reads the response status. HTTP errors come
        /// back as WebException and are turned into a response; cancellation is checked only after
        /// the copy returns.
        /// </summary>
        private WebClientResponse DeliverFileViaWebRequest(Stream fileStream, Uri destinationUri, IWebProxy iWebProxy, CancellationToken cancellationToken)
        {
            TransferStatistics stats = null;

            try
            {
                var webRequest = CreateWebRequest(destinationUri, iWebProxy);
                // Declares the whole stream length, the same value the size check in PutFile
                // tested.
                webRequest.ContentLength = fileStream.Length;

                using (var webRequestStream = webRequest.GetRequestStream())
                {
                    stats = WebThrottle.CopyStreamWithThrottle(fileStream, webRequestStream, BitRateKbps, cancellationToken);
                }

                // If the token was cancelled during the copy, the request is aborted rather than
                // completed, and the response reports RequestCanceled with SeeOther.
                if (!cancellationToken.IsCancellationRequested)
                {
                    // GetResponse throws WebException for an error status, so only a success
                    // status reaches this line.
                    var result = GetPutResponse(webRequest);
                    return new WebClientResponse(result, stats);
                }
                else
                {
                    webRequest.Abort();
                    return new WebClientResponse(stats)
                    {
                        ErrorMsg = "The request was aborted: The request was canceled.",
                        ExceptionStatus = WebExceptionStatus.RequestCanceled,
                        StatusCode = HttpStatusCode.SeeOther
                    };
                }
            }
            catch (WebException we)
            {
                if (_log.IsTraceEnabled)
                    _log.Trace(we);
                else
                    _log.Error(we.Message);

                // SeeOther stands for a failure with no response, such as a failed connection;
                // otherwise the server's status is kept.
                var result = HttpStatusCode.SeeOther;
                var resp = we.Response;
                if (resp != null)
                    result = ((HttpWebResponse)resp).StatusCode;

                return new WebClientResponse(stats)
                {
                    ErrorMsg = we.Message,
                    ExceptionStatus = we.Status,
                    StatusCode = result
                };
            }
            catch (System.Security.SecurityException se)
            {
                if (_log.IsTraceEnabled)
                    _log.Trace(se);
                else
                    _log.Error(se.Message);

                // Reported as UnknownError with no status code set.
                return new WebClientResponse(stats)
                {
                    ErrorMsg = se.Message,
                    ExceptionStatus = WebExceptionStatus.UnknownError,
                };
            }
            catch (Exception e)
            {
                if (_log.IsTraceEnabled)
                    _log.Trace(e);
                else
                    _log.Error(e.Message);

                return new WebClientResponse(stats) { ErrorMsg = e.Message };
            }
        }

        private IWebClientResponse DeliverFileViaSmb(Stream fileStream, Uri destinationUri, CancellationToken cancellationToken)
        {
            IWebClientResponse response;
            using (var smbConn = new SmbConnection())
            {
                // When the connection fails, the response from OpenConnectionToHost is returned;
                // once it is open, the response from CopyFile replaces it.
                response = smbConn.OpenConnectionToHost(destinationUri);
                if (smbConn.IsConnectionOpen)
                {
                    response = smbConn.CopyFile(destinationUri, fileStream, BitRateKbps, cancellationToken);
                }
                else
                {
                    _log.Error(response.ErrorMsg);
                }
            }

            return response;
        }

        private IWebClientResponse DeliverFileViaSftp(Stream fileStream, Uri destinationUri, IWebProxy webProxy, CancellationToken cancellationToken)
        {
            var host = destinationUri.Host;
            var port = destinationUri.Port == -1 ? DefaultSftpPort : destinationUri.Port;
            var builder = new UriBuilder(destinationUri);
            var userName = WebUtility.UrlDecode(builder.UserName);
            var password = WebUtility.UrlDecode(builder.Password);

            // A missing user returns an error before any connection is tried; an empty password is
            // still accepted.
            if (string.IsNullOrWhiteSpace(userName))
            {
                _log.Error("Error uploading file to " + destinationUri.AbsoluteUri + ": missing user for SFTP");
                return new WebClientResponse { ErrorMsg = "Missing user for SFTP upload", ExceptionStatus = WebExceptionStatus.UnknownError };
            }

            var authMethod = new PasswordAuthenticationMethod(userName, password);

            ConnectionInfo connInfo;
            if (webProxy != null && !webProxy.IsBypassed(destinationUri))
            {
                var proxyUri = webProxy.GetProxy(destinationUri);
                // A proxy without Credentials is used without authentication.
                var networkCredential = webProxy.Credentials?.GetCredential(destinationUri, string.Empty);
                var proxyUserName = networkCredential?.UserName;
                var proxyPassword = networkCredential?.Password;
                // An http proxy is asked for a CONNECT tunnel; any other is treated as SOCKS5.
                var proxyType = proxyUri.Scheme == Uri.UriSchemeHttp ? ProxyTypes.Http : ProxyTypes.Socks5;
                connInfo = new ConnectionInfo(host, port, userName, proxyType, proxyUri.Host, proxyUri.Port, proxyUserName, proxyPassword, authMethod);
            }
            else
            {
                connInfo = new ConnectionInfo(host, port, userName, authMethod);
            }

            TransferStatistics stats = null;
            try
            {
                using (var sftpClient = new SftpClient(connInfo))
                {
                    sftpClient.Connect();
                    // Creates every missing parent directory. For "/in/sub/a.bin" the segments are
                    // "/", "in/", "sub/" and "a.bin", so "/in/" and then "/in/sub/" are checked,
                    // leaving out the file segment; "/a.bin" has only two segments and creates
                    // nothing.
                    if (destinationUri.Segments.Length > 2)
                    {
                        for (int i = 1; i < destinationUri.Segments.Length - 1; i++)
                        {
                            var segments = destinationUri.Segments.Take(i + 1);
                            var dir = string.Concat(segments);
                            if (!sftpClient.Exists(dir))
                            {
                                sftpClient.CreateDirectory(dir);
                            }
                        }
                    }

                    var destPathAndQuery = destinationUri.PathAndQuery;
                    // Create truncates an existing remote file, so none of its old bytes remain.
                    using (var sftpFileStream = sftpClient.Create(destPathAndQuery))
                    {
                        stats = WebThrottle.CopyStreamWithThrottle(fileStream, sftpFileStream, BitRateKbps, cancellationToken);
                        // The remote file is closed before Disconnect so that its writes finish
                        // while the session is still open.
                        sftpFileStream.Close();
                    }

                    sftpClient.Disconnect();
                }

                // No status code is passed here, unlike the file and HTTP routes; the response
                // carries only the statistics, including TransferFinished after a cancelled copy.
                return new WebClientResponse(stats);
            }
            catch (Exception e)
            {
                _log.Error(e, "Exception uploading results file");
                // stats is still null when the connection, the directory creation or opening the
                // file failed before the copy.
                return new WebClientResponse(stats) { ErrorMsg = "Exception uploading results file: " + e.Message, ExceptionStatus = WebExceptionStatus.UnknownError };
            }
        }

        private WebClientResponse DeliverLocalFile(Stream fileStream, Uri destinationUri, CancellationToken cancellationToken)
        {
            try
            {
                TransferStatistics transferStatistics;
                // LocalPath is the decoded path. FileMode.Create overwrites any existing file.
                using (var destinationStream = new FileStream(destinationUri.LocalPath, FileMode.Create))
                {
                    transferStatistics = WebThrottle.CopyStreamWithThrottle(fileStream, destinationStream, BitRateKbps, cancellationToken);
                }

                // A copy stopped by cancellation is not OK; the statistics show how far it got.
                return new WebClientResponse(transferStatistics.TransferFinished ? HttpStatusCode.OK : HttpStatusCode.SeeOther, transferStatistics);
            }
            catch (Exception e)
            {
                _log.Error(e);
                // No statistics are attached, even when part of the file was already written.
                return new WebClientResponse { ErrorMsg = e.Message, StatusCode = HttpStatusCode.SeeOther };
            }
        }

        private HttpWebRequest CreateWebRequest(Uri uri, IWebProxy iWebProxy)
        {
            var req = (HttpWebRequest)WebRequest.Create(uri);
            // The body goes as a single PUT to the full destination URI, with the file name
            // included.
            req.Method = "PUT";
            req.ContentType = UnencodedContentType;
            // BypassCache makes every request go to the server instead of being answered from a
            // cache.
            req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
            req.Proxy = iWebProxy;
            // Sends Expect: 100-continue, so a server can refuse the request before the body is
            // sent.
            req.ServicePoint.Expect100Continue = true;
            // The connection is closed after the response instead of being kept for reuse.
            req.KeepAlive = false;
            // Buffers the body data written to the request stream, as the framework does when this
            // is true.
            req.AllowWriteStreamBuffering = true;
            return req;
        }

        private static HttpStatusCode GetPutResponse(WebRequest request)
        {
            // Blocks until the server answers, logs the status at Debug level, and disposes the
            // response once the status has been read.
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                _log.Debug(string.Format("UploadFile response: {0}", response.StatusCode));
                return response.StatusCode;
            }
        }
    }
}
