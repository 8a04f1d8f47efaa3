/*
 * Removes nearly straight vertices from lines, rings, polygons and their collections, with
 * Simplify dispatching on geometry type and recursing through SimplifyMany. Each routine copies
 * points only when it drops a vertex and otherwise returns the very instance it was given, so
 * callers compare references to decide whether a new parent geometry is needed.
 */
using TorraNor.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorraNor.LandeFen.CardManagers.Trimble
{
    static class GeometrySimplifier
    {
        /// <summary>
        /// Vertices whose angle is above 175 degrees, held here in radians, count as lying on a
        /// straight line.
        /// </summary>
        const double maximumAngle = 175 * Math.PI / 180;

        public static mpnGeometry Simplify(mpnGeometry g)
        {
            // Rings are tested before line strings so that a ring gets the ring routine, which
            // keeps it closed.
            if (g is mpnLinearRing lr)
            {
                return SimplifyLinearRing(lr);
            }
            else if (g is mpnLineString ls)
            {
                return SimplifyLineString(ls);
            }
            else if (g is mpnMultiLineString mls)
            {
                return SimplifyMany<mpnMultiLineString, mpnCurve, mpnGeometry>(mls, Simplify, curves => mpnGeometry.CreateMultiLineString(curves));
            }
            else if (g is mpnPolygon p)
            {
                var shell = SimplifyLinearRing(p.Shell);
                // A changed shell forces a new polygon anyway, so every hole is simplified without
                // tracking whether it changed.
                if (shell != p.Shell)
                {
                    return mpnGeometry.CreatePolygon(shell, p.Holes.Select(SimplifyLinearRing));
                }

                // SimplifyMany returns p.Holes itself when no hole changes, so the reference test
                // below decides whether to rebuild.
                var holes = SimplifyMany<IList<mpnLinearRing>, mpnLinearRing, mpnLinearRing>(p.Holes, SimplifyLinearRing, rings => rings.ToArray());
                if (holes != p.Holes)
                {
                    return mpnGeometry.CreatePolygon(shell, holes);
                }

                return p;
            }
            else if (g is mpnMultiPolygon mp)
            {
                return SimplifyMany<mpnMultiPolygon, mpnRegion, mpnGeometry>(mp, Simplify, regions => mpnGeometry.CreateMultiPolygon(regions));
            }

            return g;

        }

        private static mpnLineString SimplifyLineString(mpnLineString ls)
        {
            IList<mpnPoint> points = ls;
            var c = points[points.Count - 1];
            var b = points[points.Count - 2];
            mpnPoint a;

            // Walks backward so removing index i + 1 never shifts the indices still to be read,
            // which is why b can come from ls; points stays ls itself until the first removal. The
            // endpoints are never removed. Example: (0,0),(1,0),(2,0) has 180 degrees at (1,0),
            // which is dropped, leaving (0,0),(2,0).
            for (int i = points.Count - 3; 0 <= i; --i)
            {
                a = c;
                c = b;
                b = ls[i];
                if(GetVertexAngle(a, c, b) > maximumAngle)
                {
                    if(points == ls)
                    {
                        points = ls.ToList();
                    }
                    points.RemoveAt(i + 1);
                    // The next vertex is then measured against the last kept point, so a whole
                    // collinear run collapses.
                    c = a;
                }
            }

            if(points == ls)
            {
                return ls;
            }
            return mpnGeometry.CreateLineString(points);
        }

        private static mpnLinearRing SimplifyLinearRing(mpnLinearRing lr)
        {
            // Four points, the first repeated at the end, form a triangle with nothing to drop.
            if(lr.Count < 5)
            {
                return lr;
            }

            IList<mpnPoint> points = lr;

            var c = points[points.Count - 1];
            var b = points[points.Count - 2];
            mpnPoint a;

            for (int i = points.Count - 3; 0 <= i; --i)
            {
                a = c;
                c = b;
                b = lr[i];
                if (GetVertexAngle(a, c, b) > maximumAngle)
                {
                    if (points == lr)
                    {
                        points = lr.ToList();
                    }
                    points.RemoveAt(i + 1);
                    c = a;
                }
            }

            // Tests the start vertex, whose neighbours are points[1] and points[Count - 2], since
            // the last point repeats points[0].
            c = points[0];
            b = points[points.Count - 2];
            a = points[1];

            if (points.Count >= 5 && GetVertexAngle(a, c, b) > maximumAngle)
            {
                if (points == lr)
                {
                    points = lr.ToList();
                }
                // points[1] becomes the start, so the last point is overwritten to close the ring
                // again.
                points.RemoveAt(0);
                points[points.Count - 1] = points[0];
                return mpnGeometry.CreateLinearRing(points);
            }

            if (points == lr)
            {
                return lr;
            }
            // If removals left fewer than four points, the unsimplified ring is returned instead.
            if(points.Count < 4)
            {
                return lr;
            }
            return mpnGeometry.CreateLinearRing(points);
        }

        /// <summary>
        /// Angle at b by the law of cosines, (|bc|² + |ba|² - |ac|²) / (2|bc||ba|), with rounding
        /// beyond ±1 clamped to 0 or pi. If b coincides with a or c the quotient is 0/0, giving
        /// NaN, which never exceeds maximumAngle, so that vertex is kept.
        /// </summary>
        private static double GetVertexAngle(mpnPoint a, mpnPoint b, mpnPoint c)
        {
            double Square(double x) => x * x;
            double DistanceSquared(mpnPoint p1, mpnPoint p2) => Square(p1.X - p2.X) + Square(p1.Y - p2.Y);

            var aSquared = DistanceSquared(b, c);
            var bSquared = DistanceSquared(a, c);
            var cSquared = DistanceSquared(b, a);

            var value = (aSquared + cSquared - bSquared) / (2 * Math.Sqrt(aSquared) * Math.Sqrt(cSquared));
            if (value > 1)
            {
                return 0;
            }
            else if (value < -1)
            {
                return Math.PI;
            }
            return Math.Acos(value);
        }

        /// <summary>
        /// Simplifies elements until one comes back different by Object.Equals, then builds the
        /// result from the untouched prefix, that element, and every later element simplified;
        /// simplify must return a U for the casts to succeed. If nothing changes, items itself is
        /// returned.
        /// </summary>
        private static T SimplifyMany<T, U, V>(T items, Func<U, V> simplify, Func<IEnumerable<U>, T> resultSelector) where T : IEnumerable<U> where U : mpnGeometry, V
        {
            var prefixCount = 0;
            foreach (var item in items)
            {
                var itemPrime = simplify(item);
                if (!Object.Equals(itemPrime, item))
                {
                    return resultSelector(items.Take(prefixCount).Append((U)(object)itemPrime).Concat(items.Skip(prefixCount + 1).Select(simplify).Cast<U>()));
                }
                ++prefixCount;
            }
            return items;
        }
    }
}
