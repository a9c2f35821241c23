/*
 * Adds a two-byte length prefix, which allows up to 65535 encoded bytes.
 */
using System;
using System.IO;

namespace Sydaro.Infinity.Service.Daemon
{
	sealed class CountedUTF8StringU16 : CountedUTF8String
	{
		public CountedUTF8StringU16(string s) : base(s)
		{
			if (StringBytes.Length > ushort.MaxValue) {
				throw new ArgumentException("String is too long.");
			}
		}
		public override int CountSize { get { return 2; } }
		public override int GetCount(byte[] buffer, int offset)
		{
			// The count is little-endian, matching BinaryWriter.Write(ushort) in WriteCount. For
			// example, a length of 300 (0x012C) is written as 0x2C, then 0x01.
			buffer[offset] = (byte)(StringBytes.Length & 0xFF);
			buffer[offset + 1] = (byte)(StringBytes.Length >> 8);
			return CountSize;
		}
		public override void WriteCount(BinaryWriter bw)
		{
			bw.Write((ushort)StringBytes.Length);
		}
	}
}
