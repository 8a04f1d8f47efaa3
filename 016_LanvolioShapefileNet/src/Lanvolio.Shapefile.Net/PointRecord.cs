namespace Lanvolio.Shapefile.Net
{
	using System;
	using System.IO;
	using TorraNor.Geometry;

	using Point2D = System.ValueTuple<double, double>;

	/// <summary>
	/// Point record whose data holds only X at offset 0 and Y at offset 8, with no bounding box.
	/// </summary>
	public class PointRecord : ShapeRecord
	{
		static PointRecord()
			=> RegisterSubclass(ShapeType.Point, Read, new mpnGeographyType[] { mpnGeographyType.Point }, FromGeometry);

		private static PointRecord Read(int recordNumber, int length, byte[] data)
			=> new PointRecord(recordNumber, data);

		private static PointRecord FromGeometry(mpnGeometry g)
		{
			if (g is mpnPoint point)
				return new PointRecord(0, point);
			throw new InvalidOperationException("Only points can be used to create point records.");
		}

		/// <summary>
		/// Each double coordinate takes 4 16-bit words.
		/// </summary>
		private const int FixedLength = BaseLength + 4 + 4;

		private Point2D? coords;
		private mpnPoint point;

		/// <summary>
		/// <para>The point coordinates in the form <tt>(x, y)</tt>.</para>
		/// </summary>
		/// <remarks>
		/// <para>
		/// Depending on the source, these coordinates may be lazily populated by reading
		/// them from a stream or by converting them from another representation.
		/// </para>
		/// </remarks>
		public Point2D Coords
		{
			get
			{
				// Whichever form is missing is built from the other, or decoded from data, and
				// then cached.
				if (!coords.HasValue)
					if (point != null)
						coords = (point.X, point.Y);
					else
						coords = (StreamUtils.ReadDouble(data, 0), StreamUtils.ReadDouble(data, 8));
				return coords.Value;
			}
		}

		public mpnPoint Point
		{
			get
			{
				if (point == null)

					if (coords != null)
						point = new mpnPoint(coords.Value.Item1, coords.Value.Item2);
					else
						point = new mpnPoint(StreamUtils.ReadDouble(data, 0), StreamUtils.ReadDouble(data, 8));

				return point;
			}
		}

		public override ShapeType ShapeType => ShapeType.Point;

		public override mpnGeometry Geometry => Point;

		/// <summary>
		/// <para>
		/// Constructs a <see cref="PointRecord"/> from the given data.
		/// </para>
		/// </summary>
		/// <param name="recordNumber">The record number.</param>
		/// <param name="data">The record data.</param>
		public PointRecord(int recordNumber, byte[] data)
			: base(recordNumber, FixedLength, data) { }

		/// <summary>
		/// <para>
		/// Constructs a <see cref="PointRecord"/> from the given fields.
		/// </para>
		/// </summary>
		/// <param name="recordNumber">The record number.</param>
		/// <param name="x">The X coordinate.</param>
		/// <param name="y">The Y coordinate.</param>
		public PointRecord(int recordNumber, double x, double y)
			: this(recordNumber, (x, y)) { }

		/// <summary>
		/// <para>
		/// Constructs a <see cref="PointRecord"/> from the given fields.
		/// </para>
		/// </summary>
		/// <param name="recordNumber">The record number.</param>
		/// <param name="coords">The coordinates in the form <tt>(x, y)</tt>.</param>
		public PointRecord(int recordNumber, Point2D coords)
			: base(recordNumber, FixedLength, ShapeUtil.NoData) => this.coords = coords;

		/// <summary>
		/// <para>
		/// Constructs a <see cref="PointRecord"/> from the given fields.
		/// </para>
		/// </summary>
		/// <param name="recordNumber">The record number.</param>
		/// <param name="point">The point coordinates.</param>
		public PointRecord(int recordNumber, mpnPoint point)
			: base(recordNumber, FixedLength, ShapeUtil.NoData) => this.point = point;

		protected override object GetCoords() => Coords;

		public override void ExtendBounds(BoundingBox boundingBox, Range zRange, Range mRange)
		{
			// Only one of point and coords may be set, so the given point is used directly before
			// falling back to Coords.
			if (point != null)
				boundingBox.Extend(point);
			else
				boundingBox.Extend(Coords);
		}

		public override void Write(Stream w)
		{
			base.Write(w);

			// X then Y as doubles, in the order the getters read them back.
			if (point != null)
			{
				StreamUtils.Write(w, point.X);
				StreamUtils.Write(w, point.Y);
			}
			else
			{
				StreamUtils.Write(w, Coords.Item1);
				StreamUtils.Write(w, Coords.Item2);
			}
		}
	}
}
