using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Sydaro.Foundations.WebClient;
using Xunit;

namespace Sydaro.Tests
{
    /// <summary>
    /// Uploads and downloads through the real servers that tests/run.sh starts: sshd on 127.0.0.1:2222 and s3rver on
    /// 127.0.0.1:4568; http goes to an HttpListener of the test's own.
    /// </summary>
    public class DestinationTests : IDisposable
    {
        private const string SftpBase = "sftp://sydaro-test:sydaro-test@127.0.0.1:2222/home/sydaro-test/";
        private readonly string _dir = Directory.CreateTempSubdirectory("sydaro dest").FullName;
        private readonly string _name = Guid.NewGuid().ToString("N") + ".bin";
        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, byte[]> _putBodies = new ConcurrentDictionary<string, byte[]>();
        private readonly string _httpBase = $"http://127.0.0.1:{StubProcess.FreePort()}/";

        static DestinationTests()
        {
            // The AWS SDK takes S3's endpoint from this setting: the S3 tests only ever reach s3rver on loopback.
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", "http://127.0.0.1:4568");
        }

        public DestinationTests()
        {
            _listener.Prefixes.Add(_httpBase);
            _listener.Start();
            Task.Run(Serve);
        }

        public void Dispose()
        {
            _listener.Close();
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Takes a PUT anywhere but under /fail/, which answers 500, and serves GET /file.
        /// </summary>
        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); } catch (HttpListenerException) { return; }
                string path = context.Request.Url.AbsolutePath;
                if (context.Request.HttpMethod == "PUT" && !path.StartsWith("/fail/"))
                {
                    var body = new MemoryStream();
                    context.Request.InputStream.CopyTo(body);
                    _putBodies[path] = body.ToArray();
                }
                else if (context.Request.HttpMethod == "GET" && path == "/file")
                    context.Response.OutputStream.Write(Content(300000));
                else
                    context.Response.StatusCode = path.StartsWith("/fail/") ? 500 : 404;
                context.Response.Close();
            }
        }

        private static byte[] Content(int size)
        {
            var bytes = new byte[size];
            new Random(size).NextBytes(bytes);
            return bytes;
        }

        private string MakeFile(int size)
        {
            var path = Path.Combine(_dir, _name);
            File.WriteAllBytes(path, Content(size));
            return path;
        }

        [Fact]
        public void UploadToHttpPutsTheWholeFile()
        {
            var response = WebClientFactory.CreateFileUpload().PutFile(MakeFile(100000), _httpBase + "in");

            Assert.True(response.IndicatesSuccess, response.ErrorMsg);
            Assert.Equal(Content(100000), _putBodies["/in/" + _name]);
        }

        [Fact]
        public void HttpErrorStatusIsReported()
        {
            var response = WebClientFactory.CreateFileUpload().PutFile(MakeFile(100), _httpBase + "fail");

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Equal(WebExceptionStatus.ProtocolError, response.ExceptionStatus);
        }

        [Fact]
        public void DownloadOverHttpCopiesTheWholeFile()
        {
            var destination = Path.Combine(_dir, "copy.bin");

            var response = WebClientFactory.CreateFileDownload().DownloadFile(_httpBase + "file", destination, null, CancellationToken.None);

            Assert.True(response.IndicatesSuccess, response.ErrorMsg);
            Assert.Equal(Content(300000), File.ReadAllBytes(destination));
        }

        [Fact]
        public void FailedHttpDownloadLeavesNoFile()
        {
            var destination = Path.Combine(_dir, "copy.bin");

            var response = WebClientFactory.CreateFileDownload().DownloadFile(_httpBase + "missing", destination, null, CancellationToken.None);

            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            Assert.False(File.Exists(destination));
        }

        [Fact]
        public void CancelledHttpDownloadIsNotReportedOk()
        {
            var destination = Path.Combine(_dir, "copy.bin");

            var response = WebClientFactory.CreateFileDownload().DownloadFile(_httpBase + "file", destination, null, new CancellationToken(true));

            Assert.Equal(HttpStatusCode.SeeOther, response.StatusCode);
            Assert.False(File.Exists(destination));
        }

        [Fact]
        public void DownloadOverFtpCopiesTheWholeFile()
        {
            // start-servers.sh serves /home/sydaro-test over ftp on 127.0.0.1:2121.
            File.WriteAllBytes("/home/sydaro-test/" + _name, Content(3000));
            var destination = Path.Combine(_dir, "copy.bin");

            var response = WebClientFactory.CreateFileDownload().DownloadFile("ftp://127.0.0.1:2121/" + _name, destination, null, CancellationToken.None);
            File.Delete("/home/sydaro-test/" + _name);

            Assert.True(response.IndicatesSuccess, response.ErrorMsg);
            Assert.Equal(Content(3000), File.ReadAllBytes(destination));

            var missing = WebClientFactory.CreateFileDownload().DownloadFile("ftp://127.0.0.1:2121/missing", destination, null, CancellationToken.None);
            Assert.Equal(HttpStatusCode.SeeOther, missing.StatusCode);
            Assert.Contains("550", missing.ErrorMsg);
        }

        [Fact]
        public void FilePathWithASpaceWorksBothWays()
        {
            var source = MakeFile(1000);
            var copy = Path.Combine(_dir, "copy.bin");

            var upload = WebClientFactory.CreateFileUpload().PutFile(source, new Uri(Directory.CreateDirectory(Path.Combine(_dir, "a b")).FullName).AbsoluteUri);
            var download = WebClientFactory.CreateFileDownload().DownloadFile(new Uri(Path.Combine(_dir, "a b", _name)).AbsoluteUri, copy, null, CancellationToken.None);

            Assert.True(upload.IndicatesSuccess, upload.ErrorMsg);
            Assert.True(download.IndicatesSuccess, download.ErrorMsg);
            Assert.Equal(Content(1000), File.ReadAllBytes(copy));
        }

        [Fact]
        public void SftpUploadReplacesTheRemoteFileWhole()
        {
            var upload = WebClientFactory.CreateFileUpload();
            var remote = "/home/sydaro-test/sftp-tests/" + _name;

            var first = upload.PutFile(MakeFile(5000), SftpBase + "sftp-tests");
            Assert.True(first.IndicatesSuccess, first.ErrorMsg);
            Assert.Equal(Content(5000), File.ReadAllBytes(remote));

            var shorter = upload.PutFile(MakeFile(100), SftpBase + "sftp-tests");
            Assert.True(shorter.IndicatesSuccess, shorter.ErrorMsg);
            Assert.Equal(Content(100), File.ReadAllBytes(remote));
            File.Delete(remote);
        }

        [Fact]
        public void SftpGoesThroughAnHttpProxyWithoutCredentials()
        {
            using (var proxy = new ConnectProxy())
            {
                var response = WebClientFactory.CreateFileUpload().PutFile(MakeFile(1000), SftpBase + "sftp-tests", new WebProxy(proxy.Uri));

                Assert.True(response.IndicatesSuccess, response.ErrorMsg);
                Assert.Equal(new[] { "127.0.0.1:2222" }, proxy.Targets);
                File.Delete("/home/sydaro-test/sftp-tests/" + _name);
            }
        }

        [Fact]
        public void SftpWithoutUserIsRefused()
        {
            var response = WebClientFactory.CreateFileUpload().PutFile(MakeFile(100), "sftp://127.0.0.1:2222/tmp");

            Assert.Equal("Missing user for SFTP upload", response.ErrorMsg);
            Assert.False(response.IndicatesSuccess);
        }

        [Fact]
        public async Task UploadToS3StoresTheObject()
        {
            var response = WebClientFactory.CreateFileUpload().PutFile(MakeFile(20000), "https://sydaro-test.s3.us-east-1.amazonaws.com/uploads");

            Assert.True(response.IndicatesSuccess, response.ErrorMsg);
            using (var client = new HttpClient())
                Assert.Equal(Content(20000), await client.GetByteArrayAsync("http://127.0.0.1:4568/sydaro-test/uploads/" + _name));
        }

        [Fact]
        public void S3WithAWrongKeyReportsS3sRefusal()
        {
            var response = WebClientFactory.CreateFileUpload().PutFile(MakeFile(100), "https://WRONGKEY:wrongsecret@sydaro-test.s3.us-east-1.amazonaws.com/uploads");

            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            Assert.Contains("Access Key Id", response.ErrorMsg);
        }

        [Fact]
        public void SmbUploadWritesTheSharePath()
        {
            var response = WebClientFactory.CreateFileUpload().PutFile(MakeFile(1000), "smb://localhost/share/dir");
            var landed = @"\\localhost\share\dir\" + _name;

            Assert.True(response.IndicatesSuccess, response.ErrorMsg);
            Assert.Equal(Content(1000), File.ReadAllBytes(landed));
            File.Delete(landed);
        }

        [Fact]
        public void SmbToAHostThatDoesNotResolveFailsToConnect()
        {
            var response = WebClientFactory.CreateFileUpload().PutFile(MakeFile(100), "smb://no-such-host.invalid/share/dir");

            Assert.Equal(WebExceptionStatus.ConnectFailure, response.ExceptionStatus);
            Assert.False(string.IsNullOrEmpty(response.ErrorMsg));
        }
    }
}
