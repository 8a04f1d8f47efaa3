/*
 * Represents a record with no shape: its registered reader ignores length and data, it has no
 * geometry or coordinates, and extending bounds changes nothing.
 */
namespace Lanvolio.Shapefile.Net
{
	using TorraNor.Geometry;

	public class NullShapeRecord : ShapeRecord
	{
		static NullShapeRecord()
			=> RegisterSubclass(ShapeType.Null, (int recordNumber, int length, byte[] data) => Read(recordNumber), null, null);

		private static NullShapeRecord Read(int recordNumber)
			=> new NullShapeRecord(recordNumber);

		public override ShapeType ShapeType => ShapeType.Null;

		public override mpnGeometry Geometry => null;

		protected override object GetCoords() => null;

		/// <summary>
		/// Length is always BaseLength, whatever length the stream gave.
		/// </summary>
		public NullShapeRecord(int recordNumber) : base(recordNumber, BaseLength, ShapeUtil.NoData) { }

		public override void ExtendBounds(BoundingBox boundingBox, Range zRange, Range mRange) { }
	}
}
