// Stand-in for the LandeFen host: TorraNor.GIS.GuidancePatterns, the guidance patterns of a field.
using System.Linq;
using TorraNor.Geometry;

namespace TorraNor.GIS.GuidancePatterns
{
    public abstract partial class mpnGuidancePattern
    {
        public string Name { get; set; }
        /// <summary>Where the pattern repeats, as ISO codes it: 1 both sides, 2 left, 3 right, 4 none.</summary>
        public int Propagation { get; set; }
    }

    /// <summary>A straight line through two points.</summary>
    public partial class mpnABGuidancePattern : mpnGuidancePattern
    {
        public mpnABGuidancePattern(mpnPoint a, mpnPoint b)
        {
            A = a;
            B = b;
        }

        public mpnABGuidancePattern(GeoAPI.Geometries.IPoint a, GeoAPI.Geometries.IPoint b)
            : this(new mpnPoint(a.X, a.Y), new mpnPoint(b.X, b.Y))
        {
        }

        public mpnPoint A { get; }
        public mpnPoint B { get; }
    }

    public class mpnCurveGuidancePattern : mpnGuidancePattern
    {
        public mpnLineString Curve { get; set; }
    }

    /// <summary>Circles about a center, from A to B where given.</summary>
    public class mpnPivotGuidancePattern : mpnGuidancePattern
    {
        public mpnPoint Center { get; set; }
        public mpnPoint A { get; set; }
        public mpnPoint B { get; set; }
        /// <summary>Meters.</summary>
        public double Radius { get; set; }
        /// <summary>As ISO codes it: 1 clockwise, 2 counter-clockwise, 3 full circle.</summary>
        public int Options { get; set; }

        /// <summary>The circle through the three points (worked out in meters about the first): its center and radius, from the first point to the last.</summary>
        public static mpnPivotGuidancePattern CreateFromThreePoints(mpnPoint a, mpnPoint b, mpnPoint c)
        {
            const double metersPerDegree = mpnGeometry.MetersPerDegree;
            double xScale = metersPerDegree * System.Math.Cos(a.Y * System.Math.PI / 180);
            double bx = (b.X - a.X) * xScale, by = (b.Y - a.Y) * metersPerDegree;
            double cx = (c.X - a.X) * xScale, cy = (c.Y - a.Y) * metersPerDegree;
            double d = 2 * (bx * cy - by * cx);
            if (d == 0)
                throw new System.ArgumentException("The three points of a pivot lie on one line");
            double ux = (cy * (bx * bx + by * by) - by * (cx * cx + cy * cy)) / d;
            double uy = (bx * (cx * cx + cy * cy) - cx * (bx * bx + by * by)) / d;
            var center = new mpnPoint(a.X + ux / xScale, a.Y + uy / metersPerDegree);
            return new mpnPivotGuidancePattern { Center = center, A = a, B = c, Radius = center.Distance(a) };
        }

        /// <summary>Three points on the circle, north of the center and 120 degrees on from there.</summary>
        public mpnPoint[] GetDefiningThreePoints()
        {
            return new[] { 0d, 120d, 240d }.Select(bearing => Center.OffsetLocation(bearing, 0, Radius)).ToArray();
        }
    }

    public class mpnSpiralGuidancePattern : mpnGuidancePattern
    {
        public mpnLineString Spiral { get; set; }
    }
}
