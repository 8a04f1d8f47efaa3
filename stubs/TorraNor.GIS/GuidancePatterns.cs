// Stand-in for the LandeFen host: TorraNor.GIS.GuidancePatterns, the guidance patterns of a field.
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
    }

    public class mpnSpiralGuidancePattern : mpnGuidancePattern
    {
        public mpnLineString Spiral { get; set; }
    }
}
