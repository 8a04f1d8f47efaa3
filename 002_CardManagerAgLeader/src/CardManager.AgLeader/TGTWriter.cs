/*
 * Encodes a rate grid into a TGT binary file and reads header fields back from one. The rate
 * constructor fixes the unit, the range and a linear byte encoding. The caller then sets location,
 * cell size, counts, names and Rates before Write. Write builds a record header plus one byte per
 * cell in memory, sums it, then writes a text header, the 16-bit checksum and the payload. The
 * path constructor loads only header values and leaves Rates, names and the rate range unset.
 * 32-bit values are stored high word first through ToLong and FromLong.
 */
using TorraNor.Utilities.UOM;
using System;
using System.Globalization;
using System.IO;

namespace TorraNor.LandeFen.CardManagers.AgLeader
{
	public class TGTWriter
	{
		private int _unit;

		public TGTWriter(string path) { ReadFromFile(path); }

		public TGTWriter(int unit, double minRate, double maxRate, double defaultRate)
		{
			// Unit must be set first, because its setter fixes the Scale that the slope and offset
			// below divide by.
			Unit = unit;

			MinRate = minRate;
			MaxRate = maxRate;
			DefaultRate = defaultRate;

			// Slope spreads the min–max range over codes 1 to 255 (254 steps), in units divided by
			// Scale. For example, min 100, max 354 and Scale 1 give Slope 1 and Offset 99. The
			// encoded forms store both in truncated steps of 0.0001, so EncodedSlope is 10000.
			Slope = (maxRate - minRate) / (254 * Scale);
			EncodedSlope = (int)(Slope / 0.0001);

			Offset = (minRate / Scale) - Slope;
			EncodedOffset = (int)(Offset / 0.0001);
		}

		public int Scale { get; private set; }

		public int Unit
		{
			get { return _unit; }
			set
			{
				_unit = value;

				// Codes 1 and 9 divide rates by 1000 before encoding, and every other code uses 1.
				Scale = _unit == 1 || _unit == 9 ? 1000 : 1;
			}
		}
		public double MinRate { get; private set; }
		public double MaxRate { get; private set; }
		public double DefaultRate { get; private set; }

		public double Offset { get; private set; }
		public double Slope { get; private set; }

		public int EncodedOffset { get; private set; }
		public int EncodedSlope { get; private set; }

		public double Longitude { get; set; }
		public double Latitude { get; set; }

		public double DeltaLongitude { get; set; }
		public double DeltaLatitude { get; set; }

		public string FieldName { get; set; }
		public string ProductName { get; set; }

		public int NumXCells { get; set; }
		public int NumYCells { get; set; }

		public double[] Rates { get; set; }

		public byte Encode(double value)
		{
			// Reverses the linear mapping: MinRate maps to 1 and MaxRate to 255. The result is
			// truncated and clamped to 1–255, which keeps byte 0 free for NaN cells. With min 100,
			// max 354 and Scale 1, a rate of 200.7 gives 101.7 and then byte 101.
			var encoded = (value - MinRate) / Scale / Slope + 1;

			return (byte)System.Math.Max(1, System.Math.Min(255, (int)encoded));
		}


		public void Write(string outputPath)
		{
			var tgtPayload = WriteHeaderAndRatesToArray();


			using (var fileStream = File.Create(outputPath))
			{
				using (var writer = new BinaryWriter(fileStream))
				{
					/* Send File Header */
					//Total Header Length 144 bytes on AGL file saved from software.
					const string fileHeader = "AG LEADER TECHNOLOGY  0000000001TORRANOR AGSTUDIO               TORRANOR, INC.                  PF3000 TARGET RASTER            ";                             //static 128 bytes in header
					//file date 16 bytes
					var now = System.DateTime.Now.ToString("MMddyyyyhhmmsstt", CultureInfo.InvariantCulture);

					// BinaryWriter's default UTF-8 writes one byte per ASCII character. The text
					// header plus the 16-character timestamp therefore fills the 144 characters
					// ReadFromFile reads.
					writer.Write((fileHeader + now).ToCharArray());                     

					/* Calculate Checksum */
					writer.Write(CalcCheckSum(tgtPayload));

					/* Send Header and Rates Array */
					writer.Write(tgtPayload);
          
					writer.Close();
				}
			}
		}

		private byte[] WriteHeaderAndRatesToArray()
		{
			using (var ms = new MemoryStream())
			{
				using (var writer = new BinaryWriter(ms))
				{
					// Names are cut to 9 and 12 characters and zero-padded to 16 bytes each. The
					// record header comes to 126 bytes with ASCII names, and the cell bytes follow
					// it.
					var fieldName = FieldName.Left(9);
					var productName = ProductName.Left(12);


					/* Send Data */
					writer.Write((byte)1);
					writer.Write(new byte[13]);
					writer.Write(fieldName.ToCharArray());
					writer.Write(new byte[16 - fieldName.Length]);
					writer.Write(productName.ToCharArray());
					writer.Write(new byte[16 - productName.Length]);
					// Positions are stored in 1e-06 units as 32-bit values in ToLong order. Cell
					// sizes and counts are little-endian 16-bit values, which caps a cell size at
					// 0.032767 and a dimension at 32767 cells.
					writer.Write(ToLong((int)(Latitude / 1e-06)));
					writer.Write(ToLong((int)(Longitude / 1e-06)));
					writer.Write((short)(DeltaLatitude / 1e-06));
					writer.Write((short)(DeltaLongitude / 1e-06));
					writer.Write((short)NumXCells);
					writer.Write((short)NumYCells);
					// The default rate uses the same encoding, so it too is clamped to 1–255.
					writer.Write(Encode(DefaultRate));
					writer.Write((byte)Unit);
					writer.Write(new byte[14]);
					writer.Write(ToLong(EncodedSlope));
					writer.Write(ToLong(EncodedOffset));
					writer.Write(new byte[40]);

					// Bytes follow the row order of Rates. NaN writes 0, a value Encode never
					// returns.
					foreach (var rate in Rates)
					{
						// if nan (not default, but out of field) - write 0

						if (double.IsNaN(rate))
							writer.Write((byte)0);
						else
							writer.Write(Encode(rate));
					}
				}

				return ms.ToArray();
			}
		}

		/// <summary>
		/// Adds the bytes modulo 65536. The cast at each step keeps the total in 16 bits, so 65535
		/// plus 3 wraps to 2.
		/// </summary>
		public ushort CalcCheckSum(byte[] bytes)
		{
			var sum = 0;

			foreach(var b in bytes)
				sum = (ushort)(sum + b);

			return (ushort)sum;

		}


		/// <summary>
		/// Reads in the same order Write emits: 144 header characters, the checksum, then the
		/// 126-byte record header. Only location, cell size, counts, Unit (which also sets Scale)
		/// and the encoded slope and offset are assigned, and no cell bytes are read.
		/// </summary>
		private void ReadFromFile(string filename)
		{
			using (var fs = File.OpenRead(filename))
			{
				using (var reader = new BinaryReader(fs))
				{
					var fileHeaderBytes = reader.ReadChars(144);
					var fileHeader = new string(fileHeaderBytes);

					var checkSum = FromUShort(reader.ReadBytes(2));

					var b1 = reader.ReadByte();

					var r1 = reader.ReadBytes(13);

					var fieldName = reader.ReadChars(16);
					var productName = reader.ReadChars(16);

					Latitude = FromLong(reader.ReadBytes(4)) * 1e-06;
					Longitude = FromLong(reader.ReadBytes(4)) * 1e-06;
					DeltaLatitude = FromShort(reader.ReadBytes(2)) * 1e-06;
					DeltaLongitude = FromShort(reader.ReadBytes(2)) * 1e-06;
					NumXCells = FromShort(reader.ReadBytes(2));
					NumYCells = FromShort(reader.ReadBytes(2));

					var b3 = reader.ReadByte();
					Unit = reader.ReadByte();

					var r2 = reader.ReadBytes(14);

					EncodedSlope = FromLong(reader.ReadBytes(4));
					EncodedOffset = FromLong(reader.ReadBytes(4));

					var r3 = reader.ReadBytes(40);
				}
			}
		}

		/* Data Conversions */
		public static int FromLong(byte[] bytes) { return bytes[2] + (bytes[3] << 8) + (bytes[0] << 16) + (bytes[1] << 24); }
		/// <summary>
		/// Little-endian: the first byte is the low byte.
		/// </summary>
		public static ushort FromUShort(byte[] bytes) { return (ushort)(bytes[0] + (bytes[1] << 8)); }
		public static short FromShort(byte[] bytes) { return (short)(bytes[0] + (bytes[1] << 8)); }
		/// <summary>
		/// Writes the high 16-bit word first, each word little-endian, so 0x12345678 becomes 34 12
		/// 78 56. FromLong reverses this.
		/// </summary>
		public static byte[] ToLong(int value)
		{
			return new byte[] { (byte)((value & 0xFF0000) >> 16), (byte)((value & 0xFF000000) >> 24), (byte)(value & 0xFF), (byte)((value & 0xFF00) >> 8) };
		}
	}
}
