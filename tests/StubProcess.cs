using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Sydaro.Tests
{
    /// <summary>
    /// Runs a program built beside the tests as a child process: a stand-in server, or the daemon client.
    /// </summary>
    public sealed class StubProcess : IDisposable
    {
        public Process Process { get; }

        public StubProcess(string assembly, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, assembly + ".dll"));
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            Process = Process.Start(start);
        }

        /// <summary>
        /// Starts a server and waits for its first line, which it prints once it listens.
        /// </summary>
        public static StubProcess StartServer(string assembly, params string[] args)
        {
            var server = new StubProcess(assembly, args);
            server.Process.StandardOutput.ReadLine();
            return server;
        }

        /// <summary>
        /// Waits for the program to end and returns all that it printed, standard error last.
        /// </summary>
        public string Output()
        {
            var error = Process.StandardError.ReadToEndAsync();
            string output = Process.StandardOutput.ReadToEnd();
            Process.WaitForExit();
            return output + error.Result;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            if (!Process.HasExited)
                Process.Kill();
            Process.Dispose();
        }
    }
}
