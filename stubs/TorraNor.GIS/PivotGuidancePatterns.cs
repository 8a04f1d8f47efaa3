// Stand-in for the LandeFen host: TorraNor.GIS.GuidancePatterns, the options of a pivot pattern (its Options, as ISO codes them) and the line
// through a pivot's A and B points.
using TorraNor.Geometry;

namespace TorraNor.GIS.GuidancePatterns
{
    /// <summary>The values of <see cref="mpnPivotGuidancePattern.Options"/>.</summary>
    public static class mpnGuidancePatternOption
    {
        public const int None = 0;
        public const int Undefined = None;
        public const int Clockwise = 1;
        public const int Counterclockwise = 2;
        /// <summary>Counter-clockwise, turning back at an obstacle.</summary>
        public const int CCWAvoidObstacle = 4;
    }

    public static class mpnPivotGuidancePatternExtensions
    {
        /// <summary>The line from the pivot's A point to its B point.</summary>
        public static mpnLineString GetABLine(this mpnPivotGuidancePattern pivot)
        {
            return mpnGeometry.CreateLineString(new[] { pivot.A, pivot.B });
        }
    }
}
