/*
 * Checks the file-system transfer clients from WebClientFactory against real files in a fresh
 * temporary directory, using file URIs built from local paths as the remote end. Each test builds
 * seeded random input with MakeFile, runs one upload or download, and compares the response fields
 * and the copied bytes with the source. Other tests cover argument checks, an already-cancelled
 * token and a throttled download.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using Sydaro.Foundations.WebClient;
using Xunit;

namespace Sydaro.Tests
{
    public class FileTransferTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own temporary
        /// directory, and Dispose removes it with all its contents.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("sydaro").FullName;

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private string MakeFile(string name, int size)
        {
            var path = Path.Combine(_dir, name);
            var bytes = new byte[size];
            // Seeding with the size makes the contents repeatable, so two files of the same size
            // are identical.
            new Random(size).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        [Fact]
        public void UploadToFileDirectoryCopiesTheWholeFile()
        {
            var source = MakeFile("source.bin", 200000);
            var destination = Directory.CreateDirectory(Path.Combine(_dir, "out")).FullName;

            // AbsoluteUri turns the local directory path into a file URI.
            var response = WebClientFactory.CreateFileUpload().PutFile(source, new Uri(destination).AbsoluteUri);

            Assert.True(response.IndicatesSuccess, response.ErrorMsg);
            Assert.Equal(200000, response.BytesTransferred);
            // The upload is expected to keep the source file name inside the destination
            // directory.
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(destination, "source.bin")));
        }

        [Fact]
        public void DownloadOfFileSourceCopiesTheWholeFile()
        {
            var source = MakeFile("source.bin", 100000);
            var destination = Path.Combine(_dir, "copy.bin");

            var response = WebClientFactory.CreateFileDownload().DownloadFile(new Uri(source).AbsoluteUri, destination, null, CancellationToken.None);

            Assert.True(response.IndicatesSuccess, response.ErrorMsg);
            Assert.Equal(100000, response.BytesTransferred);
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(destination));
        }

        [Fact]
        public void CancelledCopiesAreNotOkAndADownloadLeavesNoFile()
        {
            var source = MakeFile("source.bin", 1000);
            var destination = Path.Combine(_dir, "copy.bin");

            // A token built with true starts out cancelled, so neither transfer can begin.
            var response = WebClientFactory.CreateFileDownload().DownloadFile(new Uri(source).AbsoluteUri, destination, null, new CancellationToken(true));
            var upload = WebClientFactory.CreateFileUpload().PutFile(source, new Uri(Directory.CreateDirectory(Path.Combine(_dir, "out")).FullName).AbsoluteUri, null, new CancellationToken(true));

            Assert.False(response.IndicatesSuccess);
            Assert.Equal(HttpStatusCode.SeeOther, response.StatusCode);
            // A cancelled download must not leave a partial file at the destination.
            Assert.False(File.Exists(destination));
            Assert.Equal(HttpStatusCode.SeeOther, upload.StatusCode);
        }

        [Fact]
        public void FileUnderSixteenBytesIsRefused()
        {
            var source = MakeFile("small.bin", 15);

            // At 15 bytes the file is one byte under the limit in the test's name, so PutFile must
            // throw rather than return a failed response.
            Assert.Throws<ArgumentException>(() => WebClientFactory.CreateFileUpload().PutFile(source, new Uri(_dir).AbsoluteUri));
        }

        [Fact]
        public void BitRateOutsideTheRangeThrowsFromTheFactory()
        {
            // Each value here is expected to fall outside the bit rate that factory accepts.
            Assert.Throws<ArgumentOutOfRangeException>(() => WebClientFactory.CreateFileUpload(127));
            Assert.Throws<ArgumentOutOfRangeException>(() => WebClientFactory.CreateFileDownload(655001));
            Assert.Throws<ArgumentOutOfRangeException>(() => WebClientFactory.CreateInfinityApiUpload("key", 1));
        }

        [Fact]
        public void ThrottledTransferIsSlowedDown()
        {
            var source = MakeFile("source.bin", 80000);
            var destination = Path.Combine(_dir, "copy.bin");

            var response = WebClientFactory.CreateFileDownload(ThrottleRate.MIN_KBPS).DownloadFile(new Uri(source).AbsoluteUri, destination, null, CancellationToken.None);

            Assert.True(response.IndicatesSuccess, response.ErrorMsg);
            // At the minimum rate, 80000 bytes must take at least 100 ms.
            Assert.True(response.TransferDuration.TotalMilliseconds >= 100, response.TransferDuration.ToString());
        }
    }
}
