// Stand-in for the LandeFen host: TorraNor.GIS.GuidancePatterns, the guidance patterns of a field.
using TorraNor.Geometry;

namespace TorraNor.GIS.GuidancePatterns
{
    public abstract partial class mpnGuidancePattern
    {
        public string Name { get; set; }
    }

    /// <summary>A straight line through two points.</summary>
    public partial class mpnABGuidancePattern : mpnGuidancePattern
    {
        public mpnABGuidancePattern(mpnPoint a, mpnPoint b)
        {
            A = a;
            B = b;
        }

        public mpnPoint A { get; }
        public mpnPoint B { get; }
    }

    public class mpnCurveGuidancePattern : mpnGuidancePattern
    {
        public mpnLineString Curve { get; set; }
    }
}
