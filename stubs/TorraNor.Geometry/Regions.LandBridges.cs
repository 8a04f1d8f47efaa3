// Stand-in for the LandeFen host: TorraNor.Geometry, continued: a region of several polygons joined into one by narrow land bridges, and
// the extent of a geometry.
using System.Linq;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Distance;

namespace TorraNor.Geometry
{
    public abstract partial class mpnRegion
    {
        /// <summary>The region as one polygon: each further polygon is joined to those before by a bridge <paramref name="bridgeWidthMeters"/>
        /// wide between their nearest points; null when the region is empty.</summary>
        public mpnPolygon CombineWithLandBridges(double bridgeWidthMeters)
        {
            NetTopologySuite.Geometries.Geometry combined = null;
            foreach (mpnPolygon polygon in GetPolygons())
            {
                if (combined == null)
                {
                    combined = polygon.Nts;
                    continue;
                }
                Coordinate[] nearest = DistanceOp.NearestPoints(combined, polygon.Nts);
                double halfWidthDegrees = bridgeWidthMeters / 2 / MetersPerDegree;
                NetTopologySuite.Geometries.Geometry bridge = Factory.CreateLineString(nearest).Buffer(halfWidthDegrees);
                combined = combined.Union(polygon.Nts).Union(bridge);
            }
            return combined == null ? null : FromNts(combined) as mpnPolygon ?? (FromNts(combined) as mpnRegion)?.GetPolygons().OrderByDescending(p => p.Nts.Area).First();
        }
    }

    public partial class mpnExtent
    {
        /// <summary>The extent of the geometry.</summary>
        public static mpnExtent Create(mpnGeometry geometry)
        {
            return geometry.Extent;
        }
    }
}
