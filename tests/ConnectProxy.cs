using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Sydaro.Tests
{
    /// <summary>
    /// An HTTP proxy on loopback that asks for no credentials, takes CONNECT alone and records the target of each tunnel.
    /// </summary>
    public sealed class ConnectProxy : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public ConcurrentQueue<string> Targets { get; } = new ConcurrentQueue<string>();

        public Uri Uri => new Uri("http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port);

        public ConnectProxy()
        {
            _listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); } catch (Exception) { return; }
                _ = Task.Run(() => Tunnel(client));
            }
        }

        private async Task Tunnel(TcpClient client)
        {
            using (client)
            {
                // A client that speaks anything but HTTP gets no answer and is dropped after the timeout.
                client.ReceiveTimeout = 5000;
                var stream = client.GetStream();
                var head = new StringBuilder();
                int b;
                while (!head.ToString().EndsWith("\r\n\r\n") && (b = stream.ReadByte()) >= 0)
                    head.Append((char)b);
                string[] requestLine = head.ToString().Split(' ');
                if (requestLine[0] != "CONNECT")
                    return;
                Targets.Enqueue(requestLine[1]);
                string[] hostPort = requestLine[1].Split(':');
                using (var target = new TcpClient(hostPort[0], int.Parse(hostPort[1])))
                {
                    await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
                    var upstream = target.GetStream();
                    await Task.WhenAny(stream.CopyToAsync(upstream), upstream.CopyToAsync(stream));
                }
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
