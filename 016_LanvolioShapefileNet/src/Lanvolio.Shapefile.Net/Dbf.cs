/*
 * Reads and writes dBase III attribute tables for shapefiles. Reading parses the header and field
 * descriptors once, then seeks to each record on demand, so the stream must stay open and seekable
 * until Close. Records come back either as BytesRecord, which parses the raw record bytes field by
 * field, or as lists of parsed values. Writing first sizes every column, then writes the header
 * and descriptors, each record behind a blank deletion flag, and a closing 0x1A. FieldsCollection
 * finds fields by name, ignoring case when Options asks.
 */
namespace Lanvolio.Shapefile.Net
{
	using System;
	using System.Buffers.Binary;
	using System.Collections;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Text;

	/// <summary>
	/// <para>
	/// The attribute table of a shapefile, a dBase III file (.dbf): a 32-byte header, 32-byte
	/// field descriptors ended by 0x0D, then fixed-length records that begin with a deletion
	/// flag, then 0x1A.
	/// </para>
	/// </summary>
	public class Dbf : IEnumerable<Dbf.Record>
	{
		/// <summary>
		/// Latin1 maps each byte to one character, so the byte counts used to measure and pad
		/// values match the characters written.
		/// </summary>
		private static readonly Encoding encoding = Encoding.Latin1;

		private readonly Stream stream;

		public FileHeader Header { get; }
		public FieldsCollection Fields { get; }
		public int Count { get; }

		/// <summary>
		/// Each access reads the record bytes again and returns a new record. Setting its values
		/// changes only that record's buffer, not the file.
		/// </summary>
		public Record this[int index] => new BytesRecord(Fields, index, ReadRecord(index));

		public Dbf(string path, Options options, int count)
			: this(File.OpenRead(path), options, count) { }

		/// <summary>
		/// <para>Reads no more than <paramref name="count"/> records, the number of shapes beside them.</para>
		/// </summary>
		public Dbf(Stream stream, Options options, int count)
		{
			this.stream = stream;
			Header = FileHeader.Read(stream);
			Fields = new FieldsCollection(Header.Fields, options);
			// The smaller of the shape count and the header's record count wins, so extra records
			// beyond the shapes are not enumerated.
			Count = Math.Min(count, Header.RecordCount);
		}

		public void Close() => stream.Dispose();

		public IList<object> GetList(int index)
		{
			// Each field is reached by seeking to the record start plus the field's offset, which
			// already counts the deletion flag byte.
			var start = RecordStart(index);
			return Fields.Select(f =>
			{
				stream.Position = start + f.Offset;
				return f.Read(stream);
			}).ToList();
		}

		public IEnumerable<IList<object>> EnumerateLists()
		{
			for (var i = 0; i < Count; i++)
				yield return GetList(i);
		}

		public IEnumerator<Record> GetEnumerator()
		{
			for (var i = 0; i < Count; i++)
				yield return this[i];
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		/// <summary>
		/// Records follow the header directly: with HeaderLength 97 and RecordLength 20, record 2
		/// starts at 137. The long cast keeps the product from overflowing int in large files.
		/// </summary>
		private long RecordStart(int index) => Header.HeaderLength + (long)index * Header.RecordLength;

		private byte[] ReadRecord(int index)
		{
			stream.Position = RecordStart(index);
			return StreamUtils.ReadExact(stream, Header.RecordLength);
		}

		#region export

		internal static IEnumerable<Shapefile.Feature> WriteInternal(string path, IEnumerable<Shapefile.Feature> features, IEnumerable<Field> fields)
		{
			// The features are already listed when the inner call returns, so closing the file
			// here loses nothing.
			using (var w = File.Create(path))
				return WriteInternal(w, features, fields);
		}

		internal static IEnumerable<Shapefile.Feature> WriteInternal(string path, IEnumerable<Shapefile.Feature> features, FileHeader header)
			=> WriteInternal(path, features, header.Fields);

		internal static IEnumerable<Shapefile.Feature> WriteInternal(Stream w, IEnumerable<Shapefile.Feature> features, FileHeader header)
			=> WriteInternal(w, features, header.Fields);

		/// <summary>
		/// <para>
		/// Writes the features' values of the fields; a field of length 0 is made as wide as its
		/// widest value. Returns the features, read once.
		/// </para>
		/// </summary>
		internal static IEnumerable<Shapefile.Feature> WriteInternal(Stream w, IEnumerable<Shapefile.Feature> features, IEnumerable<Field> fields)
		{
			// Listing the features once lets them be both measured and written from a single pass
			// over the source.
			var list = features.ToList();
			var columns = new List<Field>();
			// Byte 0 of every record is the deletion flag, so field offsets start at 1 and are
			// recomputed here whatever the given fields hold.
			var offset = 1;
			foreach (var f in fields)
			{
				// A length-0 field takes the width of its widest formatted value, at least 1. For
				// example, 3.5 and 12.25 with DecimalCount 2 format as "3.50" and "12.25", giving
				// a width of 5.
				var length = f.Length > 0 ? f.Length : list.Select(x => f.Measure(x[f.Name])).Append(1).Max();
				columns.Add(new Field(columns.Count, f.Name, f.Type, offset, length, f.DecimalCount));
				offset += length;
			}

			// The header length is 32 bytes, plus 32 per field, plus the 0x0D terminator: with 3
			// fields it is 129. The record length is the flag byte plus all widths.
			new FileHeader { RecordCount = list.Count, HeaderLength = 33 + 32 * columns.Count, RecordLength = offset, Fields = columns }.Write(w);
			foreach (var feature in list)
			{
				// A space as the deletion flag marks the record as not deleted.
				w.WriteByte((byte)' ');
				foreach (var column in columns)
					column.Write(w, feature[column.Name]);
			}
			w.WriteByte(0x1A);
			return list;
		}

		#endregion

		public class Options
		{
			public bool CaseInsensitive { get; set; }
		}

		public class FileHeader
		{
			public int RecordCount { get; set; }
			public int HeaderLength { get; set; }
			public int RecordLength { get; set; }
			public IList<Field> Fields { get; set; }

			internal static FileHeader Read(Stream r)
			{
				// The record count is a 32-bit value at byte 4. The header and record lengths are
				// 16-bit values at bytes 8 and 10.
				var data = StreamUtils.ReadExact(r, 32);
				var header = new FileHeader
				{
					RecordCount = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4)),
					HeaderLength = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(8)),
					RecordLength = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(10)),
					Fields = new List<Field>(),
				};
				// Offset 0 of a record is its deletion flag.
				var offset = 1;
				// The first byte of each descriptor is tested for the 0x0D terminator, and if it
				// is not, it is the name's first character and 31 more bytes follow. At end of
				// stream ReadByte gives -1, and ReadExact then throws.
				for (var first = r.ReadByte(); first != 0x0D; first = r.ReadByte())
				{
					var d = StreamUtils.ReadExact(r, 31);
					// The name is at most 11 bytes (the first byte plus 10) and is cut at its
					// first NUL.
					var name = ((char)first + encoding.GetString(d, 0, 10)).Split('\0')[0];
					// Within the descriptor, the type is byte 11, the length byte 16 and the
					// decimal count byte 17 (d is offset by the byte read first). Offsets
					// accumulate from 1 in descriptor order.
					header.Fields.Add(new Field(header.Fields.Count, name, (char)d[10], offset, d[15], d[16]));
					offset += d[15];
				}
				return header;
			}

			internal void Write(Stream w)
			{
				var today = DateTime.Today;
				var data = new byte[32];
				// The dBase III version byte, followed by today's date as years since 1900, month
				// and day.
				data[0] = 0x03;
				data[1] = (byte)(today.Year - 1900);
				data[2] = (byte)today.Month;
				data[3] = (byte)today.Day;
				BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(4), RecordCount);
				BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(8), (ushort)HeaderLength);
				BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(10), (ushort)RecordLength);
				w.Write(data);
				foreach (var f in Fields)
				{
					var d = new byte[32];
					// The name is cut to 11 bytes. The zeroed buffer pads shorter names with NULs,
					// which Read cuts at.
					encoding.GetBytes(f.Name, 0, Math.Min(11, f.Name.Length), d, 0);
					d[11] = (byte)f.Type;
					d[16] = (byte)f.Length;
					d[17] = (byte)f.DecimalCount;
					w.Write(d);
				}
				w.WriteByte(0x0D);
			}
		}

		/// <summary>
		/// <para>
		/// A column: C text, N and F numbers (read as double), L logical, D date (yyyyMMdd).
		/// Blank numbers, logicals and dates read as null.
		/// </para>
		/// </summary>
		public class Field
		{
			public int Index { get; }
			public string Name { get; }
			public char Type { get; }
			// The offset in the record, after the deletion flag.
			public int Offset { get; }
			public int Length { get; }
			public int DecimalCount { get; }

			public Field(int index, string name, char type, int offset, int length, int decimalCount)
			{
				Index = index;
				Name = name;
				Type = type;
				Offset = offset;
				Length = length;
				DecimalCount = decimalCount;
			}

			public virtual Field Clone() => new Field(Index, Name, Type, Offset, Length, DecimalCount);

			/// <summary>
			/// Reads Length bytes from the current position, so the caller must first seek to the
			/// field.
			/// </summary>
			public virtual object Read(Stream r) => Parse(StreamUtils.ReadExact(r, Length));

			public virtual object Parse(byte[] data)
			{
				// Numbers, logicals and dates are parsed from text trimmed of spaces and NULs at
				// both ends.
				var text = encoding.GetString(data).Trim(' ', '\0');
				switch (Type)
				{
					case 'N':
					case 'F':
						// Parses with the invariant culture, so "  12.50" gives 12.5, while blank
						// or unparsable text gives null.
						return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : (object)null;
					case 'L':
						// A first character of T, t, Y or y means true and any other character
						// false. Blank or "?" is null.
						return text.Length == 0 || text == "?" ? null : (object)("TtYy".IndexOf(text[0]) >= 0);
					case 'D':
						return DateTime.TryParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : (object)null;
					default:
						// Text keeps its leading spaces and drops only trailing spaces and NULs.
						return encoding.GetString(data).TrimEnd(' ', '\0');
				}
			}

			public virtual void Write(Stream w, object value) => w.Write(Format(value));

			public virtual byte[] Format(object value)
			{
				var text = FormatText(value);
				// Only numbers that are too wide throw. Values of other types are cut to Length by
				// the resize below.
				if (encoding.GetByteCount(text) > Length && (Type == 'N' || Type == 'F'))
					throw new ArgumentException($"{text} does not fit in field {Name} of length {Length}.");
				// Numbers are right-aligned and everything else left-aligned: 3.5 in an N field of
				// length 6 with 2 decimals becomes "  3.50".
				var data = encoding.GetBytes(Type == 'N' || Type == 'F' ? text.PadLeft(Length) : text.PadRight(Length));
				Array.Resize(ref data, Length);
				return data;
			}

			/// <summary>
			/// Writes into a whole record buffer at Offset, which counts the deletion flag, so it
			/// fits the bytes BytesRecord holds.
			/// </summary>
			public virtual void Format(object value, byte[] data) => Format(value).CopyTo(data, Offset);

			// The length the value needs.
			public virtual int Measure(object value) => encoding.GetByteCount(FormatText(value));

			private string FormatText(object value)
			{
				// Null is written blank, or as "?" for logicals, and Parse reads both back as
				// null.
				if (value == null)
					return Type == 'L' ? "?" : "";
				switch (Type)
				{
					case 'N':
					case 'F':
						// Fixed-point with DecimalCount decimals and a dot separator, whatever the
						// current culture.
						return Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("F" + DecimalCount, CultureInfo.InvariantCulture);
					case 'L':
						return Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? "T" : "F";
					case 'D':
						return Convert.ToDateTime(value, CultureInfo.InvariantCulture).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
					default:
						return Convert.ToString(value, CultureInfo.InvariantCulture);
				}
			}
		}

		public class FieldsCollection : IEnumerable<Field>
		{
			private readonly List<Field> fields;
			protected internal readonly bool caseInsensitive;

			public FieldsCollection(IEnumerable<Field> fields, Options options)
			{
				this.fields = fields.ToList();
				caseInsensitive = options?.CaseInsensitive ?? false;
			}

			public virtual int Count => fields.Count;

			public virtual Field this[int index]
			{
				get => fields[index];
				set => fields[index] = value;
			}

			public virtual Field this[string key]
			{
				get => TryGetValue(key, out var field) ? field : throw new KeyNotFoundException(key);
				// Replaces the field found by name at its position. An unknown name throws
				// KeyNotFoundException.
				set => fields[IndexOf(this[key])] = value;
			}

			public virtual bool Contains(Field item) => fields.Contains(item);

			public virtual bool Contains(string key) => TryGetValue(key, out _);

			public virtual void CopyTo(Field[] array, int arrayIndex) => fields.CopyTo(array, arrayIndex);

			public virtual int IndexOf(Field item) => fields.IndexOf(item);

			public virtual void Insert(int index, Field item) => fields.Insert(index, item);

			public virtual bool TryGetValue(string key, out Field value)
			{
				// With duplicate names, the first match in field order wins.
				value = fields.FirstOrDefault(f => string.Compare(f.Name, key, caseInsensitive) == 0);
				return value != null;
			}

			public virtual IEnumerator<Field> GetEnumerator() => fields.GetEnumerator();

			IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
		}

		/// <summary>
		/// <para>The values of one record, by field index or name.</para>
		/// </summary>
		public abstract class Record : IEnumerable<object>
		{
			protected readonly FieldsCollection fields;

			public int Index { get; }

			protected Record(FieldsCollection fields, int index)
			{
				this.fields = fields;
				Index = index;
			}

			public abstract object this[int index] { get; set; }

			public virtual object this[string key]
			{
				// Finds the field by name, then reads by its position. An unknown name throws
				// KeyNotFoundException.
				get => this[fields.IndexOf(fields[key])];
				set => this[fields.IndexOf(fields[key])] = value;
			}

			public bool Contains(string key) => fields.Contains(key);

			public virtual bool TryGetValue(string key, out object value)
			{
				var found = fields.TryGetValue(key, out var field);
				value = found ? this[fields.IndexOf(field)] : null;
				return found;
			}

			public virtual object TryGetValue(string key) => TryGetValue(key, out var value) ? value : null;

			/// <summary>
			/// Pairs field names with values in order. Two fields with the same name make
			/// ToDictionary throw.
			/// </summary>
			public virtual Dictionary<string, object> ToDictionary() => fields.Zip(this, (f, v) => (f.Name, v)).ToDictionary(x => x.Name, x => x.v);

			public virtual IEnumerator<object> GetEnumerator()
			{
				for (var i = 0; i < fields.Count; i++)
					yield return this[i];
			}

			IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
		}

		/// <summary>
		/// <para>A record read from its bytes (deletion flag first) as they stand in the file.</para>
		/// </summary>
		public class BytesRecord : Record
		{
			private readonly byte[] data;

			public BytesRecord(FieldsCollection fields, int index, byte[] data) : base(fields, index) => this.data = data;

			public override object this[int index]
			{
				// Parses a copy of the field's slice of the record buffer, whose byte 0 is the
				// deletion flag.
				get => fields[index].Parse(data.AsSpan(fields[index].Offset, fields[index].Length).ToArray());
				// Writes the formatted value into the buffer only. The file is not changed.
				set => fields[index].Format(value, data);
			}
		}

		/// <summary>
		/// <para>A record of values in field order.</para>
		/// </summary>
		public class ListRecord : Record
		{
			private readonly IList<object> data;

			public ListRecord(FieldsCollection fields, int index, IList<object> data) : base(fields, index) => this.data = data;

			public override object this[int index]
			{
				get => data[index];
				set => data[index] = value;
			}
		}
	}
}
