using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Sydaro.Infinity.Service.Daemon
{
	/// <summary>
	/// Every request is one fresh TCP connection: a single command byte followed by its encoded
	/// arguments, after which the command decides whether any reply is read.
	/// </summary>
	public static class InfinityDaemonClient
	{
		/// <summary>
		/// Prints usage text and exits the process.
		/// </summary>
		private static void UsageExit()
		{
			Console.Error.WriteLine("Usage: {0} [host:port] command [arguments [...]]\r\n" +
			                        "\r\n" +
			                        "Where command and arguments are one of the following:\r\n" +
			                        "\r\n" +
			                        "  p  classname[options] path/to/file\r\n" +
			                        "     Processes the specified file and outputs a routing tag and features.\r\n" +
			                        "\r\n" +
			                        "  s  (no arguments)\r\n" +
			                        "     Shuts down the service.",
			                        AppDomain.CurrentDomain.FriendlyName);
			Environment.Exit(1);
		}

		/// <summary>
		/// Prints a failure message and exits the process.
		/// </summary>
		/// <param name="message">Message to print.</param>
		private static void FailureExit(string message)
		{
			Console.Error.WriteLine(message);
			Environment.Exit(1);
		}

		/// <summary>
		/// Parses a hostname/port string.
		/// </summary>
		/// <param name="input">String to parse.</param>
		/// <param name="host">[Out] The parsed hostname portion of the string.</param>
		/// <param name="port">[Out] The parsed port portion of the string.</param>
		/// <returns><c>true</c> if the input was valid, <c>false</c> otherwise.</returns>
		private static bool ParseHost(string input, out string host, out int port)
		{
			host = null;
			port = 0;
			if (string.IsNullOrEmpty(input)) {
				return false;
			}
			// Only the first colon splits host from port, so "a:b:80" yields port text "b:80",
			// which fails to parse and the whole specifier is rejected.
			int firstColon = input.IndexOf(':');
			// Requires at least one host character before the colon and one port character after
			// it, so ":80" and "host:" both fail.
			if (firstColon <= 0 || firstColon + 1 >= input.Length) {
				return false;
			}
			if (!int.TryParse(input.Substring(firstColon + 1), out port) || port <= 0 || port > 65535) {
				return false;
			}
			host = input.Substring(0, firstColon);
			return true;
		}

		/// <summary>
		/// Program entry point. The arguments are described by the usage text.
		/// </summary>
		/// <param name="args">Command-line arguments.</param>
		public static void Main(string[] args)
		{
			if (args.Length == 0) {
				UsageExit();
				return; // unreached, but suppresses null warnings below
			}

			string hostname = "127.0.0.1";
			int port = 9002;

			int currentArg = 0;
			// A first argument containing a colon must be a host:port specifier; without one, the
			// first argument is taken as the command.
			if (args[currentArg].IndexOf(':') >= 0) {
				if (ParseHost(args[currentArg], out hostname, out port)) {
					++currentArg;
				} else {
					// UsageExit never returns, so currentArg is left unchanged only in text, never
					// in effect.
					Console.WriteLine(args[currentArg] + " is not a valid host:port specifier.");
					UsageExit();
				}
			}

			// Commands are exactly one character, so "pp" or an empty string falls to usage rather
			// than being truncated.
			if (currentArg >= args.Length || args[currentArg].Length != 1) {
				UsageExit();
				return; // unreached, but suppresses null warnings below
			}

			// Lower-casing lets "P" and "p" select the same command.
			char command = char.ToLowerInvariant(args[currentArg++][0]);

			switch (command) {
			// The 'c', 'g' and 't' commands are accepted but left out of the usage text.
			case 'c': {
				// Argc should be 0 or 1

				if (args.Length - currentArg > 1) {
					UsageExit();
					return; // unreached, but suppresses null warnings below
				}

				string path;
				if (args.Length - currentArg > 0) {
					path = args[currentArg];
					// This checks UTF-16 length only; a path under the limit can still exceed
					// 65535 UTF-8 bytes and throw in the CountedUTF8StringU16 constructor.
					if (path.Length > ushort.MaxValue) {
						FailureExit("The configuration path is too long.");
						return; // unreached, but suppresses null warnings below
					}
				} else {
					path = null;
				}

				// The flag byte tells the service whether a path follows; when path is null, Send
				// skips the null argument, so only the flag is sent.
				using (TcpClient tcpClient = SendRequest(
						   hostname,
						   port,
						   'c',
						   (byte)(path != null ? 1 : 0),
						   path != null ? new CountedUTF8StringU16(path) : null
					   )) {
					ReceiveResponse(
						tcpClient,
						br => {
							// An empty failure string means success; any other text is printed and
							// exits with status 1.
							string failureText = ReadUTF8CountedU16(br);
							if (!string.IsNullOrEmpty(failureText)) {
								FailureExit(failureText);
								return; // unreached, but suppresses null warnings below
							}
							Console.WriteLine("Reconfigured.");
						}
					);
				}
				break;
			}
			case 'p': {
				if (args.Length - currentArg != 2) {
					UsageExit();
					return; // unreached, but suppresses null warnings below
				}
				// The length checks count UTF-16 characters, while the wire limits count UTF-8
				// bytes, so multi-byte text can still throw in the constructors inside the try
				// block below.
				if (args[currentArg].Length > byte.MaxValue) {
					FailureExit("The class name is too long.");
					return; // unreached, but suppresses null warnings below
				}
				if (args[currentArg + 1].Length > ushort.MaxValue) {
					FailureExit("The file path is too long.");
					return; // unreached, but suppresses null warnings below
				}

				try {
					// The full path is sent because the service resolves it independently of this
					// process's working directory.
					string path = Path.GetFullPath(args[currentArg + 1]);
					// A missing file only prints a warning; the request is still sent and the
					// service reports the result.
					if (!File.Exists(path)) {
						Console.WriteLine(
							"File {0} does not exist. Please check your file name.",
							path
						);
					}

					using (TcpClient tcpClient = SendRequest(
							   hostname,
							   port,
							   'p',
							   new CountedUTF8StringU8(args[currentArg]),
							   new CountedUTF8StringU16(path)
						   )) {
						ReceiveResponse(
							tcpClient,
							br => {
								Console.WriteLine(
									"Routing tag: \"{0}\"",
									ReadUTF8CountedU8(br)
								);
								// The feature document count is one byte, so at most 255 documents
								// follow.
								int featuresCount = br.ReadByte();
								Console.WriteLine(
									"{0} features document(s)",
									featuresCount
								);
								// Each document is a one-byte-counted title followed by a
								// four-byte-counted body, and they must be read in that order.
								while (featuresCount-- > 0) {
									Console.WriteLine();
									Console.WriteLine(
										"---- {0} ----",
										ReadUTF8CountedU8(br)
									);
									Console.WriteLine(
										ReadUTF8CountedU32(br)
									);
								}
							}
						);
					}
				} catch (Exception e) {
					// Connection, encoding and read failures end up here, print the message and
					// exit with status 1.
					FailureExit(e.Message);
				}
				break;
			}
			case 's': {
				if (args.Length - currentArg != 0) {
					UsageExit();
					return; // unreached, but suppresses null warnings below
				}

				// The connection is disposed straight after sending, since the service sends
				// nothing back for shutdown.
				using (SendRequest(
					   hostname,
					   port,
					   's'
				   )) {
					// never receives a response now that socket is closed
				}
				break;
			}
			case 'g': {
				if (args.Length - currentArg != 0) {
					UsageExit();
					return; // unreached, but suppresses null warnings below
				}

				using (SendRequest(
					   hostname,
					   port,
					   'g'
				   )) {
					// never receives a response now that socket is closed
				}
				break;
			}
			case 't': {
				if (args.Length - currentArg != 1 && args.Length - currentArg != 2) {
					UsageExit();
					return; // unreached, but suppresses null warnings below
				}
				if (args[currentArg].Length > byte.MaxValue) {
					FailureExit("The command is too long.");
					return; // unreached, but suppresses null warnings below
				}
				if (args.Length - currentArg == 2 && args[currentArg + 1].Length > ushort.MaxValue) {
					FailureExit("The file path is too long.");
					return; // unreached, but suppresses null warnings below
				}

				using (SendRequest(
					   hostname,
					   port,
					   't',
					   new CountedUTF8StringU8(args[currentArg]),
					   new CountedUTF8StringU16(args.Length - currentArg == 2 ? args[currentArg + 1] : "")
				   )) {
				}
				break;
			}
			default: {
				UsageExit();
				break;
			}
			}
		}

		/// <summary>
		/// Sends bytes to a socket.
		/// </summary>
		/// <param name="socket">Socket to send bytes to.</param>
		/// <param name="args"><para>Arguments to encode and send: either one of primitive types
		/// <see cref="byte"/>, <see cref="sbyte"/>, <see cref="ushort"/>, <see cref="short"/>,
		/// <see cref="uint"/>, <see cref="int"/>, <see cref="ulong"/>, <see cref="long"/>,
		/// <see cref="float"/>, <see cref="double"/>, <see cref="char"/>, a byte array,
		/// a <see cref="string"/>, or a <see cref="CountedString"/>. Objects passed are encoded
		/// as little-endian. Strings are encoded as UTF8. Byte arrays are sent as-is.</para>
		/// <para><c>null</c> references are simply ignored.</para></param>
		private static void Send(Socket socket, params object[] args)
		{
			byte[] buffer;
			using (MemoryStream memoryStream = new MemoryStream()) {
				// Strict UTF-8 without a BOM makes unpaired surrogates throw instead of being
				// replaced, and keeps the preamble out of the wire format.
				Encoding encoding = new UTF8Encoding(false, true);
				using (BinaryWriter binaryWriter = new BinaryWriter(memoryStream, encoding)) {
					foreach (object arg in args) {
						if (arg == null) {
							continue;
						}
						switch (arg) {
						case byte[] bytes: {
							binaryWriter.Write(bytes);
							break;
						}
						case string s: {
							// Plain strings are sent without a length prefix; the receiver must
							// know where they end.
							binaryWriter.Write(encoding.GetBytes(s));
							break;
						}
						case CountedString countedString: {
							countedString.WriteCountedString(binaryWriter);
							break;
						}
						case byte o: {
							binaryWriter.Write(o);
							break;
						}
						case sbyte o: {
							binaryWriter.Write(o);
							break;
						}
						case ushort o: {
							binaryWriter.Write(o);
							break;
						}
						case short o: {
							binaryWriter.Write(o);
							break;
						}
						case uint o: {
							binaryWriter.Write(o);
							break;
						}
						case int o: {
							binaryWriter.Write(o);
							break;
						}
						case ulong o: {
							binaryWriter.Write(o);
							break;
						}
						case long o: {
							binaryWriter.Write(o);
							break;
						}
						case float o: {
							binaryWriter.Write(o);
							break;
						}
						case double o: {
							binaryWriter.Write(o);
							break;
						}
						case char o: {
							// A char is sent as one byte, so only values up to 255 can be
							// represented, which covers the ASCII command letters.
							if (o > byte.MaxValue) {
								throw new ArgumentException();
							}
							binaryWriter.Write((byte)o);
							break;
						}
						default: {
							throw new ArgumentException();
						}
						}
					}
					// The whole request is built first and sent in one Send call so the message is
					// not split across several socket writes.
					binaryWriter.Flush();
					memoryStream.Flush();
					buffer = memoryStream.ToArray();
				}
			}
			socket.Send(buffer);
		}

		/// <summary>
		/// Creates a <see cref="TcpClient"/> and sends serialized bytes to it.
		/// </summary>
		/// <param name="host">Hostname to connect to.</param>
		/// <param name="port">Port to connect to.</param>
		/// <param name="args">Arguments as described in <see cref="Send"/>.</param>
		/// <returns>Client to TCP service endpoint.</returns>
		private static TcpClient SendRequest(string host, int port, params object[] args)
		{
			TcpClient tcpClient = new TcpClient();
			try {
				// Disabling linger makes Close return at once and let the stack finish sending
				// queued data in the background.
				tcpClient.LingerState.Enabled = false;
				tcpClient.Connect(host, port);
				Send(tcpClient.Client, args);
				return tcpClient;
			} catch {
				tcpClient.Close();
				// Any failure, including argument encoding errors raised by Send, is reported as a
				// connection error.
				throw new Exception("There was an error connecting to the scoring service. Please ensure the service is started.");
			}
		}

		/// <summary>
		/// Invokes a deserialization callback to read a response from the TCP client.
		/// </summary>
		/// <param name="tcpClient">Client to receive and deserialize response from.</param>
		/// <param name="deserializeCallback">Callback that will deserialize the response.</param>
		private static void ReceiveResponse(
			TcpClient tcpClient,
			DeserializeResponseCallback deserializeCallback
			)
		{
			// Disposing the reader also closes the network stream.
			using (BinaryReader br = new BinaryReader(tcpClient.GetStream(), Encoding.UTF8)) {
				deserializeCallback(br);
			}
		}

		/// <summary>
		/// Reads a CountedString (first byte length, followed by UTF8 content) from the binary reader.
		/// </summary>
		/// <param name="br">Binary reader to read string from.</param>
		private static string ReadUTF8CountedU8(BinaryReader br)
		{
			int count = br.ReadByte();
			if (count != 0) {
				// If the stream ends early, ReadBytes returns fewer bytes than count and the
				// string is decoded from those alone.
				return Encoding.UTF8.GetString(br.ReadBytes(count));
			} else {
				return string.Empty;
			}
		}

		/// <summary>
		/// Reads a CountedString (first two bytes length, followed by UTF8 content) from the binary reader.
		/// </summary>
		/// <param name="br">Binary reader to read string from.</param>
		private static string ReadUTF8CountedU16(BinaryReader br)
		{
			int count = br.ReadUInt16();
			if (count != 0) {
				return Encoding.UTF8.GetString(br.ReadBytes(count));
			} else {
				return string.Empty;
			}
		}

		/// <summary>
		/// Reads a CountedString (first four bytes length, followed by UTF8 content) from the binary reader.
		/// </summary>
		/// <param name="br">Binary reader to read string from.</param>
		private static string ReadUTF8CountedU32(BinaryReader br)
		{
			// The count is read signed, so a value at or above 2^31 arrives negative and ReadBytes
			// throws.
			int count = br.ReadInt32();
			if (count != 0) {
				return Encoding.UTF8.GetString(br.ReadBytes(count));
			} else {
				return string.Empty;
			}
		}

		/// <summary>
		/// Called to deserialize a service response.
		/// </summary>
		/// <param name="br">Binary reader to read response from.</param>
		private delegate void DeserializeResponseCallback(BinaryReader br);
	}
}
