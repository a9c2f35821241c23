/*
 * Opens an SMB session to one host through a native connector and then serves delete, list,
 * download and copy calls against that host by turning each URI into a UNC path.
 * OpenConnectionToHost must succeed first, since every other operation checks the URI's host
 * against the remembered server name before touching the share. Validation and file errors come
 * back inside a WebClientResponse as ErrorMsg and a WebExceptionStatus. Exceptions from opening or
 * copying the streams in DownloadFile and CopyFile reach the caller. Dispose releases the native
 * connector.
 */
using System;
using System.Collections.Generic;
using Sydaro.Foundations.Native.SmbConnection;
using Sydaro.Foundations.WebClient.Api;
using Sydaro.Foundations.WebClient.Api.Smb;
using NLog;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace Sydaro.Foundations.WebClient.Smb
{
    class SmbConnection : ISupportSmb
    {
        private readonly NativeSmbConnection _smbConnector = new NativeSmbConnection();
        /// <summary>
        /// Holds the backslash-prefixed host after a successful open and null after a failed one;
        /// ValidateUriAgainstConnection treats null or empty as no session.
        /// </summary>
        private string _smbServerName = string.Empty;
        private readonly ILogger _log = LogManager.GetCurrentClassLogger();

        public bool IsConnectionOpen { get; private set; }

        public Api.IWebClientResponse OpenConnectionToHost(Uri destinationUri)
        {
            if (_smbConnector == null)
            {
                return new WebClientResponse()
                {
                    ErrorMsg = "OpenConnectionToHost called with null smb connector",
                    ExceptionStatus = WebExceptionStatus.UnknownError
                };
            }
            string errorMessage;
            // Only the latest attempt counts, so a failed reopen blocks later calls even if an
            // earlier open succeeded.
            IsConnectionOpen = _smbConnector.OpenConnectionToHost(destinationUri, out errorMessage);
            _smbServerName = IsConnectionOpen ? @"\\" + destinationUri.Host : null;

            return new WebClientResponse(){
                        ErrorMsg = IsConnectionOpen ? null : errorMessage,
                        ExceptionStatus = IsConnectionOpen ? WebExceptionStatus.Success : WebExceptionStatus.ConnectFailure
                    };
        }

        public Api.IWebClientResponse DeleteFile(Uri destinationUri)
        {
            WebClientResponse response;
            if (!ValidateUriAgainstConnection(destinationUri, out response))
            {
                return response;
            }

            string networkPath = @"\\" + destinationUri.Host + destinationUri.LocalPath.Replace('/', '\\');
            try
            {
                // A missing file is not an error, and the response keeps its default Success
                // status.
                if (File.Exists(networkPath))
                {
                    File.Delete(networkPath);
                }
            }
            catch (Exception ex)
            {
                response.ErrorMsg = "Error: " + ex.Message;
                response.ExceptionStatus = WebExceptionStatus.UnknownError;
                return response;
            }
            return response;
        }

        public Api.IWebClientResponse GetFileList(Uri sourceUri, out List<string> fileList)
        {
            // fileList stays null when validation fails, the folder is missing or enumeration
            // throws, because it is assigned only after ToList completes; an empty folder gives an
            // empty list.
            fileList = null;
            WebClientResponse response;

            if (!ValidateUriAgainstConnection(sourceUri, out response))
            {
                return response;
            }

            string networkPath = @"\\" + sourceUri.Host + sourceUri.LocalPath.Replace('/', '\\');
            try
            {
                if (Directory.Exists(networkPath))
                {
                    fileList = Directory.EnumerateFiles(networkPath).ToList();
                    // no need to set the responseText here since we are not dealing http responses. Return
                    // empty file list if nothing was found in the folder on the smb share.
                }
            }
            catch (Exception ex)
            {
                response.ErrorMsg = "Error while listing files: " + ex.Message;
                response.ExceptionStatus = WebExceptionStatus.UnknownError;
            }
            return response;
        }

        /// <summary>
        /// Passes only while ExceptionStatus keeps its default Success value. A host other than the
        /// session's fails with UnknownError, and no open session fails with ConnectFailure. The
        /// bare constructor leaves Finished false, so IndicatesSuccess is false even on a pass.
        /// </summary>
        private bool ValidateUriAgainstConnection(Uri uri, out WebClientResponse response)
        {
            response = new WebClientResponse();
            if (_smbConnector != null && IsConnectionOpen && !string.IsNullOrEmpty(_smbServerName))
            {
                // The stored name is compared after its leading backslashes are removed; for
                // example, \\server matches the host server.
                if (uri.Host != _smbServerName.TrimStart('\\'))
                {
                    string message = $"Error: server address {uri.Host + uri.AbsolutePath} passed in is not the URL {_smbServerName} used to open the SMB session!";
                    response.ErrorMsg = message;
                    response.ExceptionStatus = WebExceptionStatus.UnknownError;
                    _log?.Error(message);
                }
            }
            else
            {
                response.ErrorMsg = "Error: No SMB successful connection established.";
                response.ExceptionStatus = WebExceptionStatus.ConnectFailure;
            }

            return response.ExceptionStatus == WebExceptionStatus.Success;
        }

        public IWebClientResponse DownloadFile(Stream destinationStream, Uri sourceUri)
        {
            WebClientResponse response;
            if (!ValidateUriAgainstConnection(sourceUri, out response))
            {
                return response;
            }
            string networkPath = @"\\" + sourceUri.Host + sourceUri.LocalPath.Replace('/', '\\');
            TransferStatistics transferStatistics;
            // FileMode.Open throws if the file is missing, and this exception is not caught here.
            // The file is opened for reading alone. The copy is not throttled and cannot be cancelled.
            using (Stream sourceFileStream = new FileStream(networkPath, FileMode.Open, FileAccess.Read))
            {
                // No rate and no token are passed, so the copy runs at the unlimited rate.
                transferStatistics = WebThrottle.CopyStreamWithThrottle(sourceFileStream, destinationStream);
            }
            _log?.Debug("Successfully downloaded file from " + networkPath);
            return new WebClientResponse(System.Net.HttpStatusCode.OK, transferStatistics);
        }

        public IWebClientResponse CopyFile(Uri destinationUri, Stream sourceFileStream, uint bitRateKbps, CancellationToken cancellationToken)
        {
            WebClientResponse response;
            if(!ValidateUriAgainstConnection(destinationUri, out response))
            {
                return response;
            }
            string networkPath = @"\\" + destinationUri.Host + destinationUri.LocalPath.Replace('/', '\\');
            TransferStatistics transferStatistics;
            _log?.Debug("Writing to path " + networkPath);
            // FileMode.Create overwrites an existing file; after a cancellation the partial file
            // remains, Finished is false and the status is still OK.
            using (Stream destinationFileStream = new FileStream(networkPath, FileMode.Create))
            {
                transferStatistics = WebThrottle.CopyStreamWithThrottle(sourceFileStream, destinationFileStream, bitRateKbps, cancellationToken);
            }
            _log?.Debug("Successfully wrote file to path " + networkPath);
            return new WebClientResponse(System.Net.HttpStatusCode.OK, transferStatistics);
        }

        public void Dispose()
        {
            // Only the connector is released; IsConnectionOpen and the server name keep their
            // values.
            _smbConnector?.Dispose();
        }
    }
}
