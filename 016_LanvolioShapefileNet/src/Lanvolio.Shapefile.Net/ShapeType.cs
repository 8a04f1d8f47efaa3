namespace Lanvolio.Shapefile.Net
{
	/// <summary>
	/// <para>The shape types of the ESRI shapefile specification.</para>
	/// </summary>
	public enum ShapeType
	{
		Null = 0,
		Point = 1,
		Polyline = 3,
		Polygon = 5,
		MultiPoint = 8,
		PointZ = 11,
		PolylineZ = 13,
		PolygonZ = 15,
		MultiPointZ = 18,
		PointM = 21,
		PolylineM = 23,
		PolygonM = 25,
		MultiPointM = 28,
	}

	/// <summary>
	/// <para>What the last attribute of a <see cref="Shapefile.Feature"/> holds: the shape record, its coordinates or its geometry.</para>
	/// </summary>
	public enum ShapeAttribute
	{
		Shape,
		Coords,
		Geometry,
	}
}
