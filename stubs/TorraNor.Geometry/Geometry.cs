// Stand-in for the LandeFen host: TorraNor.Geometry, the geometry base class and its factories. Coordinates are longitude (X) and latitude (Y) in degrees; the geometry work hands on to NetTopologySuite.
using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Geometries;

namespace TorraNor.Geometry
{
    public enum mpnGeographyType
    {
        Point,
        MultiPoint,
        Curve,
        LineString,
        MultiLineString,
        Polygon,
        MultiPolygon
    }

    public abstract partial class mpnGeometry
    {
        /// <summary>Square meters: holes smaller than this are left out of a region.</summary>
        public const double MinRegionResultM2 = 1.0;

        internal const double EarthRadiusMeters = 6371008.8;
        /// <summary>Meters along a meridian per degree of latitude.</summary>
        internal const double MetersPerDegree = EarthRadiusMeters * Math.PI / 180;
        private const double SquareMetersPerAcre = 4046.8564224;
        internal static readonly GeometryFactory Factory = new GeometryFactory();
        private NetTopologySuite.Geometries.Geometry _nts;

        public abstract mpnGeographyType Type { get; }

        /// <summary>The NetTopologySuite form of this geometry.</summary>
        internal NetTopologySuite.Geometries.Geometry Nts => _nts ?? (_nts = ToNts());

        protected abstract NetTopologySuite.Geometries.Geometry ToNts();

        public mpnExtent Extent => new mpnExtent(Nts.EnvelopeInternal);

        /// <summary>The bounding box, as GeoAPI gives it.</summary>
        public GeoAPI.Geometries.Envelope EnvelopeInternal => new GeoAPI.Geometries.Envelope(Nts.EnvelopeInternal.MinX, Nts.EnvelopeInternal.MaxX, Nts.EnvelopeInternal.MinY, Nts.EnvelopeInternal.MaxY);

        public mpnPoint Centroid => new mpnPoint(Nts.Centroid.X, Nts.Centroid.Y);

        /// <summary>The area in acres, in a local equirectangular projection about the centroid.</summary>
        public double Acres => SquareMeters(Nts) / SquareMetersPerAcre;

        /// <summary>Well-known text.</summary>
        public string AsText() => Nts.AsText();

        /// <summary>Whether the geometries have a point in common.</summary>
        public bool Intersects(mpnGeometry other)
        {
            return Nts.Intersects(other.Nts);
        }

        /// <summary>Meters between the nearest points of the two geometries (haversine).</summary>
        public double Distance(mpnGeometry other)
        {
            Coordinate[] nearest = NetTopologySuite.Operation.Distance.DistanceOp.NearestPoints(Nts, other.Nts);
            return mpnPoint.Haversine(nearest[0], nearest[1]);
        }

        /// <summary>The union; the host's flag changes nothing here.</summary>
        public mpnGeometry Union(mpnGeometry other, bool flag)
        {
            return FromNts(Nts.Union(other.Nts));
        }

        /// <summary>A region without its zero-width spikes (null when nothing is left); other geometries as they are.</summary>
        public mpnGeometry RemoveSpikes()
        {
            return this is mpnRegion ? FromNts(Nts.Buffer(0)) : this;
        }

        internal static double SquareMeters(NetTopologySuite.Geometries.Geometry g)
        {
            return g.IsEmpty ? 0d : g.Area * MetersPerDegree * MetersPerDegree * Math.Cos(g.Centroid.Y * Math.PI / 180);
        }

        internal static mpnGeometry FromNts(NetTopologySuite.Geometries.Geometry g)
        {
            switch (g)
            {
                case null:
                    return null;
                case var empty when empty.IsEmpty:
                    return null;
                case Point p:
                    return new mpnPoint(p.X, p.Y);
                case LinearRing ring:
                    return new mpnLinearRing(Points(ring));
                case LineString line:
                    return new mpnLineString(Points(line));
                case Polygon polygon:
                    return new mpnPolygon(new mpnLinearRing(Points(polygon.Shell)), polygon.Holes.Select(h => new mpnLinearRing(Points(h))));
                case MultiPoint points:
                    return CreateMultiPoint(Points(points));
                case MultiLineString lines:
                    return CreateMultiLineString(lines.Geometries.Select(l => (mpnCurve)FromNts(l)));
                case MultiPolygon polygons:
                    return CreateMultiPolygon(polygons.Geometries.Select(p => (mpnRegion)FromNts(p)));
                default:
                    throw new NotSupportedException(g.GeometryType);
            }
        }

        private static IEnumerable<mpnPoint> Points(NetTopologySuite.Geometries.Geometry g)
        {
            return g.Coordinates.Select(c => new mpnPoint(c.X, c.Y));
        }

        #region Factories

        public static mpnPoint CreatePoint(double x, double y)
        {
            return new mpnPoint(x, y);
        }

        /// <summary>The point at longitude <paramref name="x"/>, latitude <paramref name="y"/>; a point here has no elevation, so <paramref name="z"/> is not kept.</summary>
        public static mpnPoint CreatePoint(double x, double y, double? z)
        {
            return new mpnPoint(x, y);
        }

        public static mpnLineString CreateLineString(IEnumerable<mpnPoint> points)
        {
            return new mpnLineString(points);
        }

        public static mpnLinearRing CreateLinearRing(IEnumerable<mpnPoint> points)
        {
            return new mpnLinearRing(points);
        }

        public static mpnLineSegment CreateLineSegment(mpnPoint a, mpnPoint b)
        {
            return new mpnLineSegment(a, b);
        }

        /// <summary>A polygon without holes; the ring is closed when it is not. The host's flag (false in every caller) changes nothing here.</summary>
        public static mpnPolygon CreatePolygon(IEnumerable<mpnPoint> points, bool flag)
        {
            List<mpnPoint> ring = points.ToList();
            if (ring[0].X != ring[ring.Count - 1].X || ring[0].Y != ring[ring.Count - 1].Y)
                ring.Add(ring[0]);
            return new mpnPolygon(new mpnLinearRing(ring), Enumerable.Empty<mpnLinearRing>());
        }

        public static mpnPolygon CreatePolygon(mpnLinearRing shell, IEnumerable<mpnLinearRing> holes)
        {
            return new mpnPolygon(shell, holes);
        }

        public static mpnMultiPoint CreateMultiPoint(IEnumerable<mpnPoint> points)
        {
            return new mpnMultiPoint(points);
        }

        public static mpnMultiLineString CreateMultiLineString(IEnumerable<mpnCurve> curves)
        {
            return new mpnMultiLineString(curves.SelectMany(c => c.GetLineStrings()));
        }

        public static mpnMultiPolygon CreateMultiPolygon(IEnumerable<mpnRegion> regions)
        {
            return new mpnMultiPolygon(regions.SelectMany(r => r.GetPolygons()));
        }

        #endregion
    }

    public partial class mpnExtent
    {
        internal mpnExtent(Envelope envelope)
        {
            MinX = envelope.MinX;
            MinY = envelope.MinY;
            MaxX = envelope.MaxX;
            MaxY = envelope.MaxY;
        }

        public double MinX { get; }
        public double MinY { get; }
        public double MaxX { get; }
        public double MaxY { get; }
        public double XSpan => MaxX - MinX;
        public double YSpan => MaxY - MinY;

        /// <summary>The extent as a polygon.</summary>
        public mpnGeometry Geometry => mpnGeometry.CreatePolygon(new[] { new mpnPoint(MinX, MinY), new mpnPoint(MaxX, MinY), new mpnPoint(MaxX, MaxY), new mpnPoint(MinX, MaxY) }, false);
    }
}
