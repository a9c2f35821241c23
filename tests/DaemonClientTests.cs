using System;
using System.IO;
using Xunit;

namespace Sydaro.Tests
{
    /// <summary>
    /// Runs the built InfinityDaemonClient as a child process against the scoring service stand-in.
    /// </summary>
    public class DaemonClientTests : IDisposable
    {
        private readonly string _hostPort = "127.0.0.1:" + StubProcess.FreePort();
        private readonly StubProcess _service;

        public DaemonClientTests()
        {
            _service = StubProcess.StartServer("ScoringService", _hostPort.Split(':')[1]);
        }

        public void Dispose()
        {
            _service.Dispose();
        }

        private static (int, string) Client(params string[] args)
        {
            using (var client = new StubProcess("InfinityDaemonClient", args))
            {
                string output = client.Output();
                return (client.Process.ExitCode, output);
            }
        }

        [Fact]
        public void ProcessPrintsTheRoutingTagAndFeatures()
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "features of this file");

            var (exitCode, output) = Client(_hostPort, "p", "exe", path);

            Assert.Equal(0, exitCode);
            Assert.Contains("Routing tag: \"exe/", output);
            Assert.Contains("1 features document(s)", output);
            Assert.Contains("size: 21", output);
            File.Delete(path);
        }

        [Fact]
        public void ReconfigureWithTheDefaultOrAnExistingFile()
        {
            Assert.Equal((0, "Reconfigured.\n"), Client(_hostPort, "c"));
            Assert.Equal((0, "Reconfigured.\n"), Client(_hostPort, "c", typeof(DaemonClientTests).Assembly.Location));
        }

        [Fact]
        public void ReconfigureWithAMissingFileFails()
        {
            var (exitCode, output) = Client(_hostPort, "c", "/no/such/config");

            Assert.Equal(1, exitCode);
            Assert.Contains("/no/such/config does not exist", output);
        }

        [Fact]
        public void ShutdownStopsTheService()
        {
            Assert.Equal(0, Client(_hostPort, "s").Item1);
            Assert.True(_service.Process.WaitForExit(5000));
        }

        [Fact]
        public void GAndTRequestsReachTheServiceWithMultiByteTextIntact()
        {
            Client(_hostPort, "g");
            Client(_hostPort, "t", "rescan", "/tmp/é中 file");
            Client(_hostPort, "s");

            Assert.Contains("g\nt: command rescan, path /tmp/é中 file\n", _service.Output());
        }

        [Fact]
        public void BadArgumentsPrintTheUsage()
        {
            foreach (var args in new[] { new string[0], new[] { "x" }, new[] { "host:", "g" } })
            {
                var (exitCode, output) = Client(args);
                Assert.Equal(1, exitCode);
                Assert.Contains("Usage: InfinityDaemonClient", output);
            }
        }
    }
}
