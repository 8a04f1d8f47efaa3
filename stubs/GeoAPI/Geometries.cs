// Stand-in for GeoAPI (GeoAPI.Geometries): the point and coordinate interfaces the readers pass between the host's geometry factory and its guidance patterns.
namespace GeoAPI.Geometries
{
    /// <summary>
    /// Unlike GeoAPI, where ICoordinate and IPoint can also set X and Y and carry Z, these two only
    /// read X and Y.
    /// </summary>
    public interface ICoordinate
    {
        double X { get; }
        double Y { get; }
    }

    public interface IPoint
    {
        double X { get; }
        double Y { get; }
    }
}
