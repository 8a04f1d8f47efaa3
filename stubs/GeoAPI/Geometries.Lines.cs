// Stand-in for GeoAPI (GeoAPI.Geometries): the line string and polygon interfaces the older CNH writer walks for their coordinates, and the envelope of a geometry.
namespace GeoAPI.Geometries
{
    public interface ILineString
    {
        ICoordinate[] Coordinates { get; }
    }

    public interface IPolygon
    {
        ILineString ExteriorRing { get; }
        ILineString[] InteriorRings { get; }
    }

    /// <summary>A geometry's bounding box.</summary>
    public class Envelope
    {
        public Envelope(double minX, double maxX, double minY, double maxY)
        {
            MinX = minX;
            MaxX = maxX;
            MinY = minY;
            MaxY = maxY;
        }

        public double MinX { get; }
        public double MaxX { get; }
        public double MinY { get; }
        public double MaxY { get; }
        public double Width => MaxX - MinX;
        public double Height => MaxY - MinY;
    }
}
