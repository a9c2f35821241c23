// Stand-in for the local scoring service that InfinityDaemonClient talks to, which this project does not hold.
// It listens on 127.0.0.1 (port 9002 unless one is given), takes one request per connection in the client's wire
// format (a command byte, then its arguments; U8 strings have a 1-byte length, U16 strings a 2-byte little-endian
// length, then the UTF-8 bytes) and answers as the client reads it. Every answer is computed from the request.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Sydaro.Stubs.ScoringService
{
	static class Program
	{
		static void Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 9002;
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("Scoring service stand-in listening on 127.0.0.1:{0}", port);
			bool running = true;
			while (running) {
				using (TcpClient client = listener.AcceptTcpClient())
				using (NetworkStream stream = client.GetStream())
				using (BinaryReader br = new BinaryReader(stream, Encoding.UTF8))
				using (BinaryWriter bw = new BinaryWriter(stream, Encoding.UTF8)) {
					try {
						running = Serve(br, bw);
					} catch (EndOfStreamException) {
						Console.WriteLine("Request ended early.");
					}
				}
			}
			listener.Stop();
		}

		/// <summary>
		/// Serves one request; returns false once asked to shut down.
		/// </summary>
		private static bool Serve(BinaryReader br, BinaryWriter bw)
		{
			char command = (char)br.ReadByte();
			switch (command) {
			case 'p': {
				string className = ReadString(br, br.ReadByte());
				string path = ReadString(br, br.ReadUInt16());
				Console.WriteLine("p: class {0}, path {1}", className, path);
				if (!File.Exists(path)) {
					WriteString(bw, className + "/missing", 1);
					bw.Write((byte)1);
					WriteString(bw, "error", 1);
					WriteString(bw, "File " + path + " does not exist.", 4);
					break;
				}
				byte[] data = File.ReadAllBytes(path);
				string sha256 = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
				WriteString(bw, className + "/" + sha256.Substring(0, 8), 1);
				bw.Write((byte)1);
				WriteString(bw, "file", 1);
				WriteString(bw, "path: " + path + "\nsize: " + data.Length + "\nsha256: " + sha256, 4);
				break;
			}
			case 'c': {
				bool fromFile = br.ReadByte() == 1;
				string path = fromFile ? ReadString(br, br.ReadUInt16()) : null;
				string failure = fromFile && !File.Exists(path) ? "Configuration file " + path + " does not exist." : "";
				Console.WriteLine("c: {0} {1}", fromFile ? "file " + path : "default configuration", failure);
				WriteString(bw, failure, 2);
				break;
			}
			case 's':
				Console.WriteLine("s: shutting down");
				return false;
			case 'g':
				Console.WriteLine("g");
				break;
			case 't': {
				string name = ReadString(br, br.ReadByte());
				string path = ReadString(br, br.ReadUInt16());
				Console.WriteLine("t: command {0}, path {1}", name, path);
				break;
			}
			default:
				Console.WriteLine("Unknown request {0}", (int)command);
				break;
			}
			return true;
		}

		private static string ReadString(BinaryReader br, int count)
		{
			byte[] bytes = br.ReadBytes(count);
			if (bytes.Length != count) {
				throw new EndOfStreamException();
			}
			return Encoding.UTF8.GetString(bytes);
		}

		/// <summary>
		/// Writes a UTF-8 string after its byte count, which takes countSize bytes (1, 2 or 4), little-endian.
		/// </summary>
		private static void WriteString(BinaryWriter bw, string s, int countSize)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(s);
			bw.Write(BitConverter.GetBytes(bytes.Length), 0, countSize);
			bw.Write(bytes);
		}
	}
}
