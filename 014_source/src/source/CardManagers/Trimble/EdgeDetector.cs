using System;
using System.Linq;
using System.Collections.Generic;
using TorraNor.Geometry;

namespace TorraNor.LandeFen.CardManagers.Trimble
{
    /// <summary>
    /// Picks the segment of one geometry that lies nearest to, or farthest from, another.
    /// </summary>
    static class EdgeDetector
    {
        /// <summary>
        /// Polygons use only their outer shell, so holes are never considered. Any other geometry
        /// type throws NotSupportedException.
        /// </summary>
        public static mpnLineSegment FindClosestSegment(mpnGeometry g1, mpnGeometry g2)
        {
            switch (g1)
            {
                case mpnLineString ls: return FindExtremeSegment(ls.ToEnumerable(), g2, Extremity.Closest);
                case mpnPolygon p: return FindExtremeSegment(p.Shell.ToEnumerable(), g2, Extremity.Closest);
                case mpnMultiLineString mls: return FindExtremeSegment(mls.GetLineStrings(), g2, Extremity.Closest);
                case mpnMultiPolygon mp: return FindExtremeSegment(mp.GetPolygons().Select(p => p.Shell), g2, Extremity.Closest);
            }
            throw new NotSupportedException();
        }

        public static mpnLineSegment FindFarthestSegment(mpnGeometry g1, mpnGeometry g2)
        {
            switch (g1)
            {
                case mpnLineString ls: return FindExtremeSegment(ls.ToEnumerable(), g2, Extremity.Farthest);
                case mpnPolygon p: return FindExtremeSegment(p.Shell.ToEnumerable(), g2, Extremity.Farthest);
                case mpnMultiLineString mls: return FindExtremeSegment(mls.GetLineStrings(), g2, Extremity.Farthest);
                case mpnMultiPolygon mp: return FindExtremeSegment(mp.GetPolygons().Select(p => p.Shell), g2, Extremity.Farthest);
            }
            throw new NotSupportedException();
        }

        private static mpnLineSegment FindExtremeSegment(IEnumerable<mpnLineString> lineStrings, mpnGeometry g, Extremity extremity)
        {
            // With sign -1, the ascending OrderBy puts the largest distance first.
            int sign = extremity == Extremity.Closest ? 1 : -1;
            // A ring's closing vertex repeats its first vertex, so it is dropped to avoid ranking
            // that point twice. On ties, the first vertex in order wins.
            var extreme = lineStrings
                .SelectMany(ls => (ls is mpnLinearRing ? ls.Take(ls.Count - 1) : ls).Select((point, index) => new { point, index }),
                    (lineString, x) => new { lineString, x.point, x.index })
                .OrderBy(x => x.point.Distance(g) * sign)
                .First();

            // For an open line, the last vertex has only its previous segment. Ring closing
            // vertices never reach this branch.
            if (extreme.index == extreme.lineString.Count - 1)
            {
                return mpnGeometry.CreateLineSegment(extreme.lineString[extreme.index - 1], extreme.point);
            }
            else if (extreme.index == 0)
            {
                // For a ring's first vertex, the neighbours are index 1 and Count-2, the last
                // distinct vertex.
                if (extreme.lineString is mpnLinearRing)
                {
                    return CheckAdjacentSegments(extreme.point, extreme.lineString[extreme.lineString.Count - 2], extreme.lineString[1], g, sign);
                }
                else
                {
                    return mpnGeometry.CreateLineSegment(extreme.point, extreme.lineString[1]);
                }
            }
            else
            {
                return CheckAdjacentSegments(extreme.point, extreme.lineString[extreme.index - 1], extreme.lineString[extreme.index + 1], g, sign);
            }

        }

        enum Extremity { Closest, Farthest }

        /// <summary>
        /// Compares the two segments around a vertex at equal length. Otherwise the longer one
        /// would win only because it reaches further. With neighbours 10 m and 4 m away, the 10 m
        /// side is tested at a point 4 m along its heading.
        /// </summary>
        private static mpnLineSegment CheckAdjacentSegments(mpnPoint vertex, mpnPoint endPoint1, mpnPoint endPoint2, mpnGeometry g, int sign)
        {
            var d1 = vertex.Distance(endPoint1);
            var d2 = vertex.Distance(endPoint2);

            var end1 = endPoint1;
            var end2 = endPoint2;
            if (d1 > d2)
            {
                // Create a point between vertex and end1 such that (vertex, newEnd1) has the same Distance as (vertex, end2)
                // Compare distances from the target geometry to (vertex, newEnd1) and to (vertex, end2) to determine whether to
                // return (vertex, newEnd1) or (vertex, end2) as the adjacent segement
                end1 = vertex.OffsetLocation(bearing: vertex.Heading(end1), elevation: 0, distance: d2);
            }
            else if (d2 > d1)
            {
                // Create a point between vertex and end2 such that (vertex, newEnd2) has the same distance as (vertex, end1)
                // Compare distances from the target geometry to (vertex, newEnd2) and to (vertex, end1) to determine whether to
                // return (vertex, newEnd2) or (vertex, end1) as the adjacent segement
                end2 = vertex.OffsetLocation(bearing: vertex.Heading(end2), elevation: 0, distance: d1);
            }

            var ds1 = end1.Distance(g) * sign;
            var ds2 = end2.Distance(g) * sign;

            // After the sign, a larger value is the worse candidate, so the other segment is
            // returned. On a tie the segment from endPoint1 is returned. The original endpoints
            // are used, not the shortened ones, and the result keeps the line's order: previous
            // point, vertex, next point.
            if (ds1 > ds2)
            {
                return mpnGeometry.CreateLineSegment(vertex, endPoint2);
            }
            else
            {
                return mpnGeometry.CreateLineSegment(endPoint1, vertex);
            }
        }
    }
}
