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

    /// <summary>A geometry's bounding box: its width and height, as the writers take it.</summary>
    public class Envelope
    {
        public Envelope(double minX, double maxX, double minY, double maxY)
        {
            Width = maxX - minX;
            Height = maxY - minY;
        }

        public double Width { get; }
        public double Height { get; }
    }
}
