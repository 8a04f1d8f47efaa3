namespace Lanvolio.Shapefile.Net
{
	using System;
	using System.Buffers.Binary;
	using System.Collections;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;

	/// <summary>
	/// <para>
	/// The shapes of a shapefile: the main file (.shp), read record by record through the
	/// offsets of its index file (.shx).
	/// </para>
	/// </summary>
	public class Shp : IEnumerable<ShapeRecord>
	{
		private const int FileCode = 9994;
		private const int Version = 1000;
		// The file header is 100 bytes, 50 16-bit words.
		private const int HeaderWords = 50;

		private readonly Stream shp;
		private readonly List<long> offsets = new List<long>();

		public FileHeader Header { get; }

		public int Count => offsets.Count;

		public ShapeRecord this[int index]
		{
			get
			{
				shp.Position = offsets[index];
				return ShapeRecord.Read(shp);
			}
		}

		public Shp(string shpPath, string shxPath)
			: this(File.OpenRead(shpPath), File.OpenRead(shxPath ?? Path.ChangeExtension(shpPath, ".shx"))) { }

		/// <summary>
		/// <para>Reads the header and the whole index, then closes <paramref name="shxFile"/>.</para>
		/// </summary>
		public Shp(Stream shpFile, Stream shxFile)
		{
			shp = shpFile;
			Header = FileHeader.Read(shp);
			using (shxFile)
			{
				var count = (FileHeader.Read(shxFile).FileLength - HeaderWords) / 4;
				for (var i = 0; i < count; i++)
				{
					offsets.Add(StreamUtils.ReadInt32BE(shxFile) * 2L);
					StreamUtils.ReadInt32BE(shxFile);
				}
			}
		}

		public void Close() => shp.Dispose();

		public IEnumerator<ShapeRecord> GetEnumerator()
		{
			for (var i = 0; i < Count; i++)
				yield return this[i];
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		public static void Write(string shpPath, IEnumerable<ShapeRecord> shapes, FileHeader header = null, string shxPath = null)
		{
			using (var shp = File.Create(shpPath))
			using (var shx = File.Create(shxPath ?? Path.ChangeExtension(shpPath, ".shx")))
				Write(shp, shapes, header, shx);
		}

		/// <summary>
		/// <para>
		/// Writes the shapes, numbered from 1, with the bounds and the shape type of the first
		/// non-null shape (or of <paramref name="header"/>) in the file header.
		/// </para>
		/// </summary>
		public static void Write(Stream shp, IEnumerable<ShapeRecord> shapes, FileHeader header = null, Stream shx = null)
		{
			var boundingBox = BoundingBox.Empty;
			var zRange = Range.Empty;
			var mRange = Range.Empty;
			var shapeType = header?.ShapeType ?? ShapeType.Null;
			var records = new List<byte[]>();
			foreach (var shape in shapes)
			{
				shape.RecordNumber = records.Count + 1;
				shape.ExtendBounds(boundingBox, zRange, mRange);
				if (shapeType == ShapeType.Null)
					shapeType = shape.ShapeType;
				var w = new MemoryStream();
				shape.Write(w);
				var record = w.ToArray();
				// The content length in 16-bit words, as written, whatever the record's Length says.
				BinaryPrimitives.WriteInt32BigEndian(record.AsSpan(4), (record.Length - 8) / 2);
				records.Add(record);
			}

			var fileHeader = new FileHeader
			{
				ShapeType = shapeType,
				BoundingBox = boundingBox.IsEmpty ? new BoundingBox(0, 0, 0, 0) : boundingBox,
				ZRange = zRange.IsEmpty ? new Range(0, 0) : zRange,
				MRange = mRange.IsEmpty ? new Range(0, 0) : mRange,
			};
			fileHeader.Write(shp, HeaderWords + records.Sum(r => r.Length) / 2);
			foreach (var record in records)
				shp.Write(record);

			if (shx == null)
				return;
			fileHeader.Write(shx, HeaderWords + 4 * records.Count);
			var offset = HeaderWords;
			foreach (var record in records)
			{
				StreamUtils.WriteBE(shx, offset);
				StreamUtils.WriteBE(shx, (record.Length - 8) / 2);
				offset += record.Length / 2;
			}
		}

		/// <summary>
		/// <para>The 100-byte header of the .shp and .shx files.</para>
		/// </summary>
		public class FileHeader
		{
			// The file length in 16-bit words.
			internal int FileLength { get; private set; }
			public ShapeType ShapeType { get; set; }
			public BoundingBox BoundingBox { get; set; }
			public Range ZRange { get; set; }
			public Range MRange { get; set; }

			internal static FileHeader Read(Stream r)
			{
				StreamUtils.ReadExact(r, 24);
				var header = new FileHeader { FileLength = StreamUtils.ReadInt32BE(r) };
				StreamUtils.ReadInt32(r);
				header.ShapeType = (ShapeType)StreamUtils.ReadInt32(r);
				header.BoundingBox = BoundingBox.Read(r);
				header.ZRange = Range.Read(r);
				header.MRange = Range.Read(r);
				return header;
			}

			internal void Write(Stream w, int fileLength)
			{
				StreamUtils.WriteBE(w, FileCode);
				for (var i = 0; i < 5; i++)
					StreamUtils.WriteBE(w, 0);
				StreamUtils.WriteBE(w, fileLength);
				StreamUtils.Write(w, Version);
				StreamUtils.Write(w, (int)ShapeType);
				BoundingBox.Write(w);
				ZRange.Write(w);
				MRange.Write(w);
			}
		}
	}
}
