/*
 * Holds the fields shared by all shape records and maps shape types and geometry types to subclass
 * factories. The static constructor runs each listed subclass's class constructor, and each of
 * those calls RegisterSubclass to add a reader and, optionally, a geometry converter to two shared
 * dictionaries. Read parses a record header, reads the body bytes and passes them to the reader
 * for that shape type, while FromGeometry picks a converter by geometry type. Write emits the
 * header, and subclasses append their own body after it.
 */
namespace Lanvolio.Shapefile.Net
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using TorraNor.Geometry;

	using Point2D = System.ValueTuple<double, double>;

	public abstract class ShapeRecord
	{
		private static readonly Dictionary<ShapeType, ReadDelegate> creatorsByShapeType
			= new Dictionary<ShapeType, ReadDelegate>();

		private static readonly Dictionary<mpnGeographyType, FromGeometryDelegate> creatorsByGeometryType
			= new Dictionary<mpnGeographyType, FromGeometryDelegate>();

		static ShapeRecord()
		{
			// Forcing these class constructors here fills both dictionaries before Read or
			// FromGeometry looks anything up.
			var subclasses = new[] { typeof(NullShapeRecord), typeof(PointRecord), typeof(PointMRecord), typeof(PointZRecord),
				typeof(MultiPointRecord), typeof(MultiPointMRecord), typeof(MultiPointZRecord),
				typeof(PolylineRecord), typeof(PolylineMRecord), typeof(PolylineZRecord),
				typeof(PolygonRecord), typeof(PolygonMRecord), typeof(PolygonZRecord), };
			foreach (var subclass in subclasses)
				System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(subclass.TypeHandle);
		}

		protected static void RegisterSubclass(
			ShapeType shapeType, ReadDelegate read,
			mpnGeographyType[] subtypes = null, FromGeometryDelegate fromGeometry = null)
		{
			// Dictionary.Add throws if the same shape type or geometry type is registered twice.
			creatorsByShapeType.Add(shapeType, read);
			// With null subtypes the shape type can still be read but can never be built from a
			// geometry.
			if (subtypes != null)
				foreach (var geometryType in subtypes)
					creatorsByGeometryType.Add(geometryType, fromGeometry);
		}

		public static ShapeRecord Read(Stream r)
		{
			// Returning null at end of stream tells callers that no records remain.
			if (r.Position == r.Length)
				return null;

			var recordNumber = StreamUtils.ReadInt32BE(r);
			var length = StreamUtils.ReadInt32BE(r);
			var shapeType = (ShapeType)StreamUtils.ReadInt32(r);
			if (!creatorsByShapeType.TryGetValue(shapeType, out var creator))
				throw new NotSupportedException($"Shape type {shapeType} is not supported.");

			// The record length includes the shape type, which has already been read.
			var dataLength = (long)length * 2 - 4;
			// Rejects lengths under 2 words, lengths too large for an int, and lengths that run
			// past the end of the stream.
			if (dataLength < 0 || dataLength > int.MaxValue || dataLength > r.Length - r.Position)
				throw new InvalidDataException($"Record {recordNumber} has an invalid length of {length} words.");
			var data = StreamUtils.ReadExact(r, (int)dataLength);

			return creator(recordNumber, length, data);
		}

		public static ShapeRecord FromGeometry(mpnGeometry g)
		{
			if (!creatorsByGeometryType.TryGetValue(g.Type, out var fromGeometry))
				throw new NotSupportedException($"Geometry type {g.Type} is not supported.");
			return fromGeometry(g);
		}

		// Make sure that all subclasses use the same definition of the common fields.
		public abstract ShapeType ShapeType { get; }
		public abstract mpnGeometry Geometry { get; }

		public int RecordNumber { get; set; }

		// The record length in 16-bit words.
		public int Length { get; set; }

		protected abstract object GetCoords();

		/// <summary>
		/// <para>
		/// Returns <see cref="IList{T}">IList</see>&lt;<tt>Point2D</tt>>,
		/// <see cref="IList{T}">IList</see>&lt;<tt>Point3D</tt>>, a single <tt>Point2D</tt>,
		/// or <c>null</c>. For M and Z coordinates, see the appropriate record types.
		/// </para>
		/// </summary>
		public object Coords => GetCoords();

		public abstract void ExtendBounds(BoundingBox boundingBox, Range zRange, Range mRange);

		protected delegate ShapeRecord ReadDelegate(int recordNumber, int length, byte[] data);

		protected delegate ShapeRecord FromGeometryDelegate(mpnGeometry g);

		protected const int BaseLength = 6;

		protected byte[] data;

		protected ShapeRecord(int recordNumber, int length, byte[] data)
		{
			RecordNumber = recordNumber;
			Length = length;
			this.data = data;
		}

		/// <summary>
		/// Writes the header fields in the same order and with the same readers' encodings that
		/// Read expects.
		/// </summary>
		public virtual void Write(Stream w)
		{
			StreamUtils.WriteBE(w, RecordNumber);
			StreamUtils.WriteBE(w, Length);
			StreamUtils.Write(w, (int)ShapeType);
		}
	}
}
