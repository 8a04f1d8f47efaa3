namespace Lanvolio.Shapefile.Net
{
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using TorraNor.Geometry;

	using Point2D = System.ValueTuple<double, double>;
	using Point3D = System.ValueTuple<double, double, double>;

	/// <summary>
	/// After the XY points the data holds the Z range (16 bytes), the Z values (8 bytes each), the
	/// M range and then the M values.
	/// </summary>
	public class MultiPointZRecord : ShapeRecord
	{
		static MultiPointZRecord() => RegisterSubclass(ShapeType.MultiPointZ, Read, null, null);

		private static MultiPointZRecord Read(int recordNumber, int length, byte[] data)
			=> new MultiPointZRecord(recordNumber, length, data);

		private BoundingBox boundingBox;
		private IList<Point3D> coords;
		private mpnMultiPoint multiPoint;
		private Range zRange;
		private Range mRange;
		private IList<double> mValues;

		/// <summary>
		/// <para>The point coordinates.</para>
		/// </summary>
		/// <remarks>
		/// Depending on the source, this list may lazily populated by reading coordinates from
		/// a stream or by converting points from another representation.
		/// </remarks>
		public IList<Point3D> Coords
		{
			get
			{
				if (coords == null)
					if (!data.IsNullOrEmpty())
					{
						var offset = 32;

						var numPoints = StreamUtils.ReadInt32(data, offset);
						offset += sizeof(int);

						// ReadCoords reads the count at 32 itself; offset only locates the Z
						// values. With 2 points the Z values start at 32 + 4 + 32 + 16 = 84.
						var xy = data.ReadCoords(32);
						offset += 8 * 2 * numPoints + 8 * 2;

						var z = data.ReadDoubles(offset, numPoints);

						// Zip stops at the shorter sequence, so the result never has more than
						// numPoints entries.
						coords = xy.Zip(z, (pt, z2) => (pt.Item1, pt.Item2, z2)).ToList();
					}
					else
						coords = multiPoint.ToCoords().Select(pt => (pt.Item1, pt.Item2, 0.0)).ToList();
				return coords;
			}
		}

		/// <summary>
		/// <para>The minimum bounding rectangle of this <see cref="MultiPointZRecord"/>.</para>
		/// </summary>
		public BoundingBox BoundingBox
		{
			get
			{
				if (boundingBox == null)
					if (!data.IsNullOrEmpty())
						boundingBox = BoundingBox.Read(data, 0);
					else if (multiPoint != null)
						boundingBox = new BoundingBox(multiPoint.Extent);
					else
						boundingBox = BoundingBox.Compute(Coords.To2D());
				return boundingBox;
			}
		}

		/// <summary>
		/// <para>The multi-point equivalent of this record.</para>
		/// </summary>
		public mpnMultiPoint MultiPoint
		{
			get
			{
				if (multiPoint == null)
					if (coords != null)
						multiPoint = coords.To2D().ToMultiPoint();
					else
						multiPoint = data.ReadCoords(32).ToMultiPoint();
				return multiPoint;
			}
		}

		/// <summary>
		/// <para>The minimum and maximum Z values or zero if none are defined.</para>
		/// </summary>
		public Range ZRange
		{
			get
			{
				if (zRange == null)
					if (!data.IsNullOrEmpty())
					{
						var offset = 32;

						var numPoints = StreamUtils.ReadInt32(data, offset);
						// The Z range follows the XY pairs, so with 2 points it starts at 68.
						offset += sizeof(int) + 8 * 2 * numPoints;

						zRange = Range.Read(data, offset);
					}
					else
						zRange = Coords.Count == 0 ? new Range(0.0, 0.0) : new Range(Coords.Min(pt => pt.Item3), Coords.Max(pt => pt.Item3));
				return zRange;
			}
		}

		/// <summary>
		/// <para>The minimum and maximum M values or <see cref="ShapeUtil.NoRange">no
		/// range</see> if none are defined.</para>
		/// </summary>
		public Range MRange
		{
			get
			{
				if (mRange == null)
					if (!data.IsNullOrEmpty())
					{
						var offset = 32;

						var numPoints = StreamUtils.ReadInt32(data, offset);
						// This skips the XY pairs, the Z range and the Z values. With 2 points the
						// M range starts at 36 + 32 + 16 + 16 = 100.
						offset += sizeof(int) + 8 * 2 * numPoints + 8 * 2 + 8 * numPoints;

						mRange = Range.Read(data, offset);
					}
					else mRange = ShapeUtil.NoRange;
				return mRange;
			}
		}

		/// <summary>
		/// <para>The M values or an array of no-data values if none are defined.</para>
		/// </summary>
		public IList<double> MValues
		{
			get
			{
				if (mValues == null)
					if (!data.IsNullOrEmpty())
					{
						var offset = 32;

						var numPoints = StreamUtils.ReadInt32(data, offset);
						// This also skips the M range, so with 2 points the M values start at 116.
						offset += sizeof(int) + 8 * 2 * numPoints + 8 * 2 + 8 * numPoints + 8 * 2;

						mValues = data.ReadDoubles(offset, numPoints).ToList();
					}
					else
						mValues = Enumerable.Repeat(-1.1e39, multiPoint?.Count ?? Coords.Count).ToList();
				return mValues;
			}
		}

		public override ShapeType ShapeType => ShapeType.MultiPointZ;

		public override mpnGeometry Geometry => MultiPoint;

		/// <summary>
		/// <para>
		/// Constructs a <see cref="MultiPointZRecord"/> from the given data.
		/// </para>
		/// </summary>
		/// <param name="recordNumber">The record number.</param>
		/// <param name="length">The record length in 16-bit words.</param>
		/// <param name="data">The record data.</param>
		public MultiPointZRecord(int recordNumber, int length, byte[] data)
			: base(recordNumber, length, data) { }

		/// <summary>
		/// <para>
		/// Constructs a <see cref="MultiPointZRecord"/> from the given fields.
		/// </para>
		/// </summary>
		/// <param name="recordNumber">The record number.</param>
		/// <param name="length">The record length in 16-bit words.</param>
		/// <param name="boundingBox">The bounding box of this record.</param>
		/// <param name="coords">The point coordinates.</param>
		/// <param name="zRange">The minimum and maximum Z values.</param>
		/// <param name="mRange">The minimum and maximum M values.</param>
		/// <param name="mValues">The M values.</param>
		public MultiPointZRecord(
			int recordNumber, int length, BoundingBox boundingBox, IList<Point3D> coords,
			Range zRange, Range mRange, IList<double> mValues) : base(recordNumber, length, ShapeUtil.NoData)
		{
			this.boundingBox = boundingBox;
			this.zRange = zRange;
			this.mRange = mRange;
			this.mValues = mValues;

			this.coords = coords;
		}

		/// <summary>
		/// <para>
		/// Constructs a <see cref="MultiPointZRecord"/> from the given fields.
		/// </para>
		/// </summary>
		/// <param name="recordNumber">The record number.</param>
		/// <param name="length">The record length in 16-bit words.</param>
		/// <param name="boundingBox">The bounding box of this record.</param>
		/// <param name="zRange">The minimum and maximum Z values.</param>
		/// <param name="mRange">The minimum and maximum M values.</param>
		/// <param name="multiPoint">The points in a multi-point geometry.</param>
		/// <param name="mValues">The M values.</param>
		/// <param name="zValues">The Z values.</param>
		public MultiPointZRecord(
			int recordNumber, int length, BoundingBox boundingBox, mpnMultiPoint multiPoint,
			Range zRange, IList<double> zValues, Range mRange, IList<double> mValues)
			: base(recordNumber, length, ShapeUtil.NoData)
		{
			this.boundingBox = boundingBox;
			this.zRange = zRange;
			this.mRange = mRange;
			this.mValues = mValues;

			this.multiPoint = multiPoint;

			// Z values pair with points by position; surplus entries on either side are dropped.
			this.coords = multiPoint.Zip(zValues, (p, z) => (p.X, p.Y, z)).ToList();
		}

		protected override object GetCoords() => Coords;

		public override void ExtendBounds(BoundingBox boundingBox, Range zRange, Range mRange)
		{
			// With neither a box nor a multi-point, one pass over the coordinates widens both XY
			// and Z.
			if (BoundingBox.IsEmpty && multiPoint == null)
				foreach (var xyz in Coords)
				{
					var (x, y, z) = xyz;
					boundingBox.Extend(x, y);
					zRange.Extend(z);
				}
			else
			{
				if (!BoundingBox.IsEmpty)
					boundingBox.Extend(BoundingBox);
				else
					boundingBox.Extend(multiPoint.Extent);

				if (!ZRange.IsEmpty)
					zRange.Extend(ZRange);
				else
					foreach (var xyz in coords)
					{
						var (x, y, z) = xyz;
						zRange.Extend(z);
					}
			}

			// When no M range is known, it is rebuilt from the M values, leaving out no-data
			// entries.
			if (!MRange.IsEmpty)
				mRange.Extend(MRange);
			else
				if (MValues != null)
				foreach (var m in MValues)
					if (m != -1.1e39)
						mRange.Extend(m);
		}

		public override void Write(Stream w)
		{
			base.Write(w);

			double minX, minY, minZ, maxX, maxY, maxZ;
			using (var e = Coords.GetEnumerator())
			{
				// Min and max both start at the first point, so a value can pass at most one bound
				// and else-if suffices.
				e.MoveNext();
				(minX, minY, minZ) = e.Current;
				(maxX, maxY, maxZ) = e.Current;

				while (e.MoveNext())
				{
					var (x, y, z) = e.Current;

					if (x < minX) minX = x;
					else if (x > maxX) maxX = x;

					if (y < minY) minY = y;
					else if (y > maxY) maxY = y;

					if (z < minZ) minZ = z;
					else if (z > maxZ) maxZ = z;
				}
			}

			// The box and the Z range come from the coordinates, not from stored fields, so the
			// header matches the points written.
			new BoundingBox(minX, minY, maxX, maxY).Write(w);

			StreamUtils.Write(w, Coords.Count);

			foreach (var (x, y, _) in Coords)
			{
				StreamUtils.Write(w, x);
				StreamUtils.Write(w, y);
			}

			// The Z range goes between the XY pairs and the Z values, matching the offsets the
			// getters read.
			new Range(minZ, maxZ).Write(w);

			foreach (var (_, _, z) in Coords)
				StreamUtils.Write(w, z);

			ShapeUtil.WriteMValues(w, MValues, Coords.Count);
		}
	}
}
