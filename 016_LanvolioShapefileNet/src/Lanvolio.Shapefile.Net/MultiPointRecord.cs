namespace Lanvolio.Shapefile.Net
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using TorraNor.Geometry;

	using Point2D = System.ValueTuple<double, double>;

	public class MultiPointRecord : ShapeRecord
	{
		/// <summary>
		/// Length in 16-bit words: 16 for the bounding box, 2 for the point count and 8 per XY
		/// point. Two points give BaseLength + 34.
		/// </summary>
		private static int GetMultiPointLength(int pointCount)
		{
			return BaseLength + 16 + 2 + 8 * pointCount;
		}

		static MultiPointRecord()
			=> RegisterSubclass(ShapeType.MultiPoint, Read, new mpnGeographyType[] { mpnGeographyType.MultiPoint }, FromGeometry);

		private static MultiPointRecord Read(int recordNumber, int length, byte[] data)
			=> new MultiPointRecord(recordNumber, length, data);

		/// <summary>
		/// The record number is 0 until the caller sets RecordNumber. Null data makes every getter
		/// work from the multi-point.
		/// </summary>
		private static MultiPointRecord FromGeometry(mpnGeometry g)
		{
			if (g is mpnMultiPoint multiPoint)
				return new MultiPointRecord(0, GetMultiPointLength(multiPoint.Count), null, multiPoint);
			throw new InvalidOperationException("Only multi-point geometries can be used to create multi-point records.");
		}

		private BoundingBox boundingBox;
		private IList<Point2D> coords;
		private mpnMultiPoint multiPoint;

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
				// multi-point. ToArray yields a fixed-size list, unlike the List from the stream
				// path.
				if (coords == null)
					if (multiPoint != null)
						coords = multiPoint.ToCoords().ToArray();
					else
						coords = data.ReadCoords(32).ToList();
				return coords;
			}
		}

		/// <summary>
		/// <para>The minimum bounding rectangle of this <see cref="MultiPointRecord"/>.</para>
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

		public override ShapeType ShapeType => ShapeType.MultiPoint;

		public override mpnGeometry Geometry => MultiPoint;

		public MultiPointRecord(int recordNumber, int length, byte[] data)
			: base(recordNumber, length, data) { }

		public MultiPointRecord(int recordNumber, int length, BoundingBox boundingBox, IList<Point2D> coords)
			: base(recordNumber, length, ShapeUtil.NoData)
		{
			this.boundingBox = boundingBox;
			this.coords = coords;
		}

		public MultiPointRecord(int recordNumber, int length, BoundingBox boundingBox, mpnMultiPoint multiPoint)
			: base(recordNumber, length, ShapeUtil.NoData)
		{
			this.boundingBox = boundingBox;
			this.multiPoint = multiPoint;
		}

		protected override object GetCoords() => Coords;

		public override void ExtendBounds(BoundingBox boundingBox, Range zRange, Range mRange)
		{
			// Reading BoundingBox here may compute and cache the box, which then stays fixed.
			if (!BoundingBox.IsEmpty)
				boundingBox.Extend(BoundingBox);
			else if (multiPoint != null)
				boundingBox.Extend(multiPoint.Extent);
			else
				boundingBox.Extend(BoundingBox.Compute(Coords));
		}

		public override void Write(Stream w)
		{
			base.Write(w);

			if (multiPoint != null)
			{
				// Optimized for the case of MultiPointRecord created by FromGeometry.
				// We still need to compute the bounding box if this came from a stream.
				new BoundingBox(multiPoint.Extent).Write(w);
				StreamUtils.Write(w, multiPoint.Count);
				foreach (var p in multiPoint)
					p.Write(w);
			}
			else
			{
				// The box is recomputed from the coordinates, so it always matches the points
				// written after it.
				BoundingBox.Compute(Coords).Write(w);
				StreamUtils.Write(w, Coords.Count);
				foreach (var xy in Coords)
					xy.Write(w);
			}
		}
	}
}
