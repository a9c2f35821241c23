/*
 * Writes a length prefix followed by string bytes, either into a byte array at an offset or onto a
 * BinaryWriter. Subclasses supply each part and its size.
 */
using System.IO;

namespace Sydaro.Infinity.Service.Daemon
{
	abstract class CountedString
	{
		public abstract int GetCount(byte[] buffer, int offset);
		public abstract void WriteCount(BinaryWriter bw);

		public abstract int GetString(byte[] buffer, int offset);
		public abstract void WriteString(BinaryWriter bw);

		public int CountedStringSize { get { return CountSize + StringSize; } }
		/// <summary>
		/// Writes the count at offset, then the string directly after it, and returns the total
		/// bytes written. The buffer must have CountedStringSize bytes free from offset.
		/// </summary>
		public int GetCountedString(byte[] buffer, int offset)
		{
			int size = GetCount(buffer, offset);
			size += GetString(buffer, offset + size);
			return size;
		}
		public void WriteCountedString(BinaryWriter bw)
		{
			WriteCount(bw);
			WriteString(bw);
		}

		public abstract int CountSize { get; }
		public abstract int StringSize { get; }
	}
}
