// Stand-in for the LandeFen host: TorraNor.GIS.Factories, the geometry factory that makes points (the host's, which are GeoAPI points and coordinates) and line strings.
using System.Collections.Generic;
using System.Linq;
using GeoAPI.Geometries;
using TorraNor.Geometry;

namespace TorraNor.GIS.Factories
{
    public static class mpnGeometryFactory
    {
        /// <summary>The point at longitude <paramref name="x"/>, latitude <paramref name="y"/>.</summary>
        public static mpnPoint CreatePoint(double x, double y)
        {
            return new mpnPoint(x, y);
        }

        public static mpnPoint CreateCoordinate(double x, double y)
        {
            return new mpnPoint(x, y);
        }

        public static mpnLineString CreateLineStringFromCoordinates(IEnumerable<ICoordinate> coordinates)
        {
            return mpnGeometry.CreateLineString(coordinates.Select(c => new mpnPoint(c.X, c.Y)));
        }
    }
}
