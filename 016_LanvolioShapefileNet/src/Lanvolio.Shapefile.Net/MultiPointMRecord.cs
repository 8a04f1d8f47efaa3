namespace Lanvolio.Shapefile.Net
{
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using TorraNor.Geometry;

	using Point2D = System.ValueTuple<double, double>;

	/// <summary>
	/// Multi-point record with one M value per point. Data from a stream is decoded lazily: the
	/// bounding box is 32 bytes, the count sits at 32, each XY point takes 16 bytes, and the M
	/// range and M values follow.
	/// </summary>
	public class MultiPointMRecord : ShapeRecord
	{
		static MultiPointMRecord() => RegisterSubclass(ShapeType.MultiPointM, Read, null, null);

		private static MultiPointMRecord Read(int recordNumber, int length, byte[] data)
			=> new MultiPointMRecord(recordNumber, length, data);

		private BoundingBox boundingBox;
		private IList<Point2D> coords;
		private mpnMultiPoint multiPoint;
		private Range mRange;
		private IList<double> mValues;

		/// <summary>
		/// <para>The point coordinates.</para>
		/// </summary>
		/// <remarks>
		/// <para>
		/// Depending on the source, this list may lazily populated by reading coordinates from
		/// a stream or by converting points from another representation.
		/// </para>
		/// </remarks>
		public IList<Point2D> Coords
		{
			get
			{
				// This is cached on first use, so it does not follow later changes to the
				// multi-point. ToArray yields a fixed-size list, while the stream path yields a
				// List.
				if (coords == null)
					if (multiPoint != null)
						coords = multiPoint.ToCoords().ToArray();
					else
						coords = data.ReadCoords(32).ToList();
				return coords;
			}
		}

		/// <summary>
		/// <para>The minimum bounding rectangle of this <see cref="MultiPointMRecord"/>.</para>
		/// </summary>
		public BoundingBox BoundingBox
		{
			get
			{
				// A box stored in the data comes first. Records built from fields fall back to the
				// multi-point extent, or else compute the box from the coordinates.
				if (boundingBox == null)
					if (!data.IsNullOrEmpty())
						boundingBox = BoundingBox.Read(data, 0);
					else if (multiPoint != null)
						boundingBox = new BoundingBox(multiPoint.Extent);
					else
						boundingBox = BoundingBox.Compute(Coords);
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
						multiPoint = coords.ToMultiPoint();
					else
						multiPoint = data.ReadCoords(32).ToMultiPoint();
				return multiPoint;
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
						// This skips the count and the XY pairs. With 3 points the M range starts
						// at 32 + 4 + 48 = 84.
						offset += sizeof(int) + 8 * 2 * numPoints;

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
						// This also skips the 16-byte M range, so with 3 points the M values start
						// at 100.
						offset += sizeof(int) + 8 * 2 * numPoints + 8 * 2;

						mValues = data.ReadDoubles(offset, numPoints).ToList();
					}
					else
						mValues = Enumerable.Repeat(-1.1e39, multiPoint?.Count ?? Coords.Count).ToList();
				return mValues;
			}
		}

		public override ShapeType ShapeType => ShapeType.MultiPointM;

		public override mpnGeometry Geometry => MultiPoint;

		/// <summary>
		/// <para>
		/// Constructs a <see cref="MultiPointMRecord"/> from the given data.
		/// </para>
		/// </summary>
		/// <param name="recordNumber">The record number.</param>
		/// <param name="length">The record length in 16-bit words.</param>
		/// <param name="data">The record data.</param>
		public MultiPointMRecord(int recordNumber, int length, byte[] data)
			: base(recordNumber, length, data) { }

		/// <summary>
		/// <para>
		/// Constructs a <see cref="MultiPointMRecord"/> from the given fields.
		/// </para>
		/// </summary>
		/// <param name="recordNumber">The record number.</param>
		/// <param name="length">The record length in 16-bit words.</param>
		/// <param name="boundingBox">The bounding box of this record.</param>
		/// <param name="coords">The point coordinates.</param>
		/// <param name="mRange">The minimum and maximum M values.</param>
		/// <param name="mValues">The M values.</param>
		public MultiPointMRecord(
			int recordNumber, int length, BoundingBox boundingBox, IList<Point2D> coords,
			Range mRange, IList<double> mValues) : base(recordNumber, length, ShapeUtil.NoData)
		{
			this.boundingBox = boundingBox;
			this.coords = coords;
			this.mRange = mRange;
			this.mValues = mValues;
		}

		/// <summary>
		/// <para>
		/// Constructs a <see cref="MultiPointMRecord"/> from the given fields.
		/// </para>
		/// </summary>
		/// <param name="recordNumber">The record number.</param>
		/// <param name="length">The record length in 16-bit words.</param>
		/// <param name="boundingBox">The bounding box of this record.</param>
		/// <param name="multiPoint">The points in a multi-point geometry.</param>
		/// <param name="mRange">The minimum and maximum M values.</param>
		/// <param name="mValues">The M values.</param>
		public MultiPointMRecord(
			int recordNumber, int length, BoundingBox boundingBox, mpnMultiPoint multiPoint,
			Range mRange, IList<double> mValues) : base(recordNumber, length, ShapeUtil.NoData)
		{
			this.boundingBox = boundingBox;
			this.multiPoint = multiPoint;
			this.mRange = mRange;
			this.mValues = mValues;
		}

		protected override object GetCoords() => Coords;

		public override void ExtendBounds(BoundingBox boundingBox, Range zRange, Range mRange)
		{
			// Reading BoundingBox here may compute and cache the box.
			if (!BoundingBox.IsEmpty)
				boundingBox.Extend(BoundingBox);
			else if (multiPoint != null)
				boundingBox.Extend(multiPoint.Extent);
			else
				boundingBox.Extend(BoundingBox.Compute(Coords));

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

			// The box is recomputed from the points rather than taken from the stored field, so
			// the header matches the points written.
			if (multiPoint != null)
			{
				new BoundingBox(multiPoint.Extent).Write(w);
				StreamUtils.Write(w, multiPoint.Count);

				foreach (var p in multiPoint)
					p.Write(w);

				ShapeUtil.WriteMValues(w, MValues, multiPoint.Count);
			}
			else
			{
				BoundingBox.Compute(Coords).Write(w);
				StreamUtils.Write(w, Coords.Count);

				foreach (var xy in Coords)
					xy.Write(w);

				ShapeUtil.WriteMValues(w, MValues, Coords.Count);
			}
		}
	}
}
