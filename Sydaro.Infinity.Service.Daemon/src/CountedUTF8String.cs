/*
 * Holds a string as UTF-8 bytes and writes them after a length prefix. The prefix width is one
 * byte in the U8 subclass and two bytes in the U16 subclass, and each subclass rejects strings too
 * long for its prefix.
 */
using System;
using System.IO;
using System.Text;

namespace Sydaro.Infinity.Service.Daemon
{
	abstract class CountedUTF8String : CountedString
	{
		readonly protected byte[] StringBytes;
		protected CountedUTF8String(string s) : base()
		{
			// The encoder writes no byte order mark and throws on invalid surrogates, so bad input
			// fails here. Subclass length checks then see the final byte count.
			this.StringBytes = new UTF8Encoding(false, true).GetBytes(s);
		}
		public sealed override int StringSize { get { return StringBytes.Length; } }
		public sealed override int GetString(byte[] buffer, int offset)
		{
			Buffer.BlockCopy(
					StringBytes,
					0,
					buffer,
					offset,
					StringBytes.Length
				);
			return StringBytes.Length;
		}
		public sealed override void WriteString(BinaryWriter bw)
		{
			bw.Write(StringBytes);
		}
	}

	sealed class CountedUTF8StringU8 : CountedUTF8String
	{
		public CountedUTF8StringU8(string s) : base(s)
		{
			// The limit applies to encoded bytes, not characters. For example, 200 two-byte
			// characters encode to 400 bytes and throw.
			if (StringBytes.Length > byte.MaxValue) {
				throw new ArgumentException("String is too long.");
			}
		}
		public override int CountSize { get { return 1; } }
		public override int GetCount(byte[] buffer, int offset)
		{
			buffer[offset] = (byte)StringBytes.Length;
			return CountSize;
		}
		public override void WriteCount(BinaryWriter bw)
		{
			bw.Write((byte)StringBytes.Length);
		}
	}
}
