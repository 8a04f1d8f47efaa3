/*
 * Helpers that read exact byte counts and 32-bit integers and doubles from streams, and write them
 * back, little-endian or big-endian as each shapefile value needs. A null-or-empty check for
 * collections sits beside them.
 */
namespace Lanvolio.Shapefile.Net
{
	using System;
	using System.Buffers.Binary;
	using System.Collections.Generic;
	using System.IO;

	/// <summary>
	/// <para>
	/// Reads and writes the numbers of shapefiles: little-endian, except the big-endian
	/// file code, file length and record headers.
	/// </para>
	/// </summary>
	public static class StreamUtils
	{
		public static byte[] ReadExact(Stream r, int count)
		{
			var data = new byte[count];
			// ReadExactly throws when the stream ends before count bytes, so callers never receive
			// a short array.
			r.ReadExactly(data);
			return data;
		}

		public static int ReadInt32(Stream r) => BinaryPrimitives.ReadInt32LittleEndian(ReadExact(r, 4));

		public static int ReadInt32(byte[] data, int offset) => BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset));

		public static int ReadInt32BE(Stream r) => BinaryPrimitives.ReadInt32BigEndian(ReadExact(r, 4));

		public static double ReadDouble(Stream r) => BinaryPrimitives.ReadDoubleLittleEndian(ReadExact(r, 8));

		public static double ReadDouble(byte[] data, int offset) => BinaryPrimitives.ReadDoubleLittleEndian(data.AsSpan(offset));

		public static void Write(this Stream w, int value)
		{
			// A stack buffer holds the bytes, so no array is allocated for each number written.
			Span<byte> data = stackalloc byte[4];
			BinaryPrimitives.WriteInt32LittleEndian(data, value);
			w.Write(data);
		}

		public static void Write(this Stream w, double value)
		{
			Span<byte> data = stackalloc byte[8];
			BinaryPrimitives.WriteDoubleLittleEndian(data, value);
			w.Write(data);
		}

		public static void WriteBE(this Stream w, int value)
		{
			Span<byte> data = stackalloc byte[4];
			BinaryPrimitives.WriteInt32BigEndian(data, value);
			w.Write(data);
		}
	}

	public static class CollectionUtils
	{
		/// <summary>
		/// Returns true for a null collection as well as for one with no items.
		/// </summary>
		public static bool IsNullOrEmpty<T>(this ICollection<T> items) => items == null || items.Count == 0;
	}
}
