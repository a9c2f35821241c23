/*
 * Runs the Infinity API query and upload clients against a stub server started as a child process
 * on a free loopback port. One server is shared by all tests in the class through the fixture. The
 * main test queries an unknown hash, then uploads the file with the returned confirm code and
 * queries again with extra options. The other tests cover hash count limits, a wrong key,
 * throttled upload timing and an empty confirm code.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using Sydaro.Foundations.WebClient;
using Sydaro.Foundations.WebClient.Api.InfinityApiQuery;
using Sydaro.Foundations.WebClient.Api.InfinityApiUpload;
using Xunit;

namespace Sydaro.Tests
{
    public sealed class InfinityApiFixture : IDisposable
    {
        public const string Key = "test-api-key";
        /// <summary>
        /// FreePort finds a port that is free at that moment, and the server is then told to listen
        /// on this URI.
        /// </summary>
        public readonly string Uri = $"http://127.0.0.1:{StubProcess.FreePort()}/apiv2.2/";
        private readonly StubProcess _server;

        public InfinityApiFixture()
        {
            // StartServer returns only after the server prints its first line, so it is listening
            // before any test sends a request.
            _server = StubProcess.StartServer("InfinityApi", Uri, Key);
        }

        public void Dispose()
        {
            _server.Dispose();
        }
    }

    public class InfinityApiTests : IClassFixture<InfinityApiFixture>
    {
        private readonly InfinityApiFixture _api;

        public InfinityApiTests(InfinityApiFixture api)
        {
            _api = api;
        }

        [Fact]
        public void SubmittedFileIsScoredWithTheOptionsData()
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "a file to submit for analysis " + Guid.NewGuid());
            // The lowercase hex SHA-256 is the key both for the query and for the ConfirmCodes
            // lookup after the upload.
            var sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();
            var query = WebClientFactory.CreateInfinityApiQuery(InfinityApiFixture.Key, _api.Uri);

            var unknown = query.QueryScores(new[] { sha256 }).Responses.Single();
            Assert.Equal(QueryStatus.NOTFOUND, unknown.StatusCode);
            // The 16-character confirm code from the not-found reply is what the upload at the
            // next step has to present.
            Assert.Equal(16, unknown.ConfirmCode.Length);

            // A rate of 0 is accepted here, while 1 is rejected in the factory range test.
            var put = WebClientFactory.CreateInfinityApiUpload(InfinityApiFixture.Key, 0, _api.Uri).PutFile(path, unknown.ConfirmCode);
            Assert.True(put.IndicatesSuccess, put.ErrorMsg);
            Assert.Equal(PutResponseStatus.OK, put.ConfirmCodes[sha256].StatusCode);

            // The option flags are combined so that one query returns classifiers, extra hashes
            // and model data.
            var known = query.QueryScores(new[] { sha256 }, QueryOptions.Classifiers | QueryOptions.ExtendedInfo | QueryOptions.ModelStats).Responses.Single();
            Assert.Equal(QueryStatus.OK, known.StatusCode);
            Assert.Equal(sha256, known.Sha256Hash);
            Assert.NotEmpty(known.Classifiers);
            // The SHA-1 reported by the server must match one computed locally from the same
            // bytes.
            Assert.Equal(Convert.ToHexString(SHA1.HashData(File.ReadAllBytes(path))).ToLowerInvariant(), known.Hashes["sha1"]);
            Assert.NotEmpty(known.Models);
            File.Delete(path);
        }

        [Fact]
        public void QueryTakesOneToThirtyTwoHashes()
        {
            var query = WebClientFactory.CreateInfinityApiQuery(InfinityApiFixture.Key, _api.Uri);

            Assert.Throws<ArgumentException>(() => query.QueryScores(new string[0]));
            // An empty list and a list of 33 hashes both fall outside the one-to-thirty-two range.
            Assert.Throws<ArgumentException>(() => query.QueryScores(Enumerable.Repeat(new string('a', 64), 33).ToList()));
        }

        [Fact]
        public void WrongKeyIsAProtocolError()
        {
            var query = WebClientFactory.CreateInfinityApiQuery("wrong", _api.Uri).QueryScores(new[] { new string('a', 64) });
            // A rejected key comes back as a protocol-error status on the response, with 401 in
            // the message, not as a thrown exception.
            Assert.Equal(WebExceptionStatus.ProtocolError, query.ExceptionStatus);
            Assert.Contains("401", query.ErrorMsg);

            // The stream overload is used here, so no file is needed.
            var put = WebClientFactory.CreateInfinityApiUpload("wrong", 0, _api.Uri).PutFile(new MemoryStream(new byte[100]), "0123456789abcdef");
            Assert.Equal(HttpStatusCode.Unauthorized, put.StatusCode);
            Assert.False(put.IndicatesSuccess);
        }

        [Fact]
        public void ThrottledSubmitKeepsToTheRate()
        {
            // The fixed seed gives the same 400000 bytes on every run.
            var bytes = new byte[400000];
            new Random(1).NextBytes(bytes);

            var put = WebClientFactory.CreateInfinityApiUpload(InfinityApiFixture.Key, 6400, _api.Uri).PutFile(new MemoryStream(bytes), "0123456789abcdef");

            Assert.True(put.IndicatesSuccess, put.ErrorMsg);
            // 6400 kbps is 800 bytes a millisecond: 400000 bytes take 500 ms.
            Assert.True(put.TransferDuration.TotalMilliseconds >= 450, put.TransferDuration.ToString());
        }

        [Fact]
        public void EmptyConfirmCodeThrows()
        {
            // Even with a valid key, an empty confirm code must make PutFile throw.
            Assert.Throws<ArgumentException>(() => WebClientFactory.CreateInfinityApiUpload(InfinityApiFixture.Key, 0, _api.Uri).PutFile(new MemoryStream(new byte[100]), ""));
        }
    }
}
