// Stand-in for the LandeFen host: TorraNor.Geometry points (longitude X, latitude Y in degrees); headings, offsets and distances on the sphere.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Geometries;

namespace TorraNor.Geometry
{
    public class mpnPoint : mpnGeometry, GeoAPI.Geometries.IPoint, GeoAPI.Geometries.ICoordinate
    {
        public mpnPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
        public double Longitude => X;
        public double Latitude => Y;

        public override mpnGeographyType Type => mpnGeographyType.Point;

        protected override NetTopologySuite.Geometries.Geometry ToNts()
        {
            return Factory.CreatePoint(new Coordinate(X, Y));
        }

        /// <summary>Initial bearing in degrees (0 north, clockwise) from this point to the other.</summary>
        public double Heading(mpnPoint to)
        {
            double lat1 = ToRadians(Y), lat2 = ToRadians(to.Y), dLon = ToRadians(to.X - X);
            double y = Math.Sin(dLon) * Math.Cos(lat2);
            double x = Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(dLon);
            return (Math.Atan2(y, x) * 180 / Math.PI + 360) % 360;
        }

        /// <summary>The point <paramref name="distance"/> meters away on the <paramref name="bearing"/> (degrees); the elevation is not used.</summary>
        public mpnPoint OffsetLocation(double bearing, double elevation, double distance)
        {
            double d = distance / EarthRadiusMeters, b = ToRadians(bearing), lat1 = ToRadians(Y);
            double lat2 = Math.Asin(Math.Sin(lat1) * Math.Cos(d) + Math.Cos(lat1) * Math.Sin(d) * Math.Cos(b));
            double dLon = Math.Atan2(Math.Sin(b) * Math.Sin(d) * Math.Cos(lat1), Math.Cos(d) - Math.Sin(lat1) * Math.Sin(lat2));
            return new mpnPoint(X + dLon * 180 / Math.PI, lat2 * 180 / Math.PI);
        }

        internal static double Haversine(Coordinate a, Coordinate b)
        {
            double dLat = ToRadians(b.Y - a.Y), dLon = ToRadians(b.X - a.X);
            double h = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(ToRadians(a.Y)) * Math.Cos(ToRadians(b.Y)) * Math.Pow(Math.Sin(dLon / 2), 2);
            return 2 * EarthRadiusMeters * Math.Asin(Math.Min(1d, Math.Sqrt(h)));
        }

        private static double ToRadians(double degrees)
        {
            return degrees * Math.PI / 180;
        }
    }

    public class mpnMultiPoint : mpnGeometry, IEnumerable<mpnPoint>
    {
        private readonly mpnPoint[] _points;

        internal mpnMultiPoint(IEnumerable<mpnPoint> points)
        {
            _points = points.ToArray();
        }

        public int Count => _points.Length;

        public override mpnGeographyType Type => mpnGeographyType.MultiPoint;

        protected override NetTopologySuite.Geometries.Geometry ToNts()
        {
            return Factory.CreateMultiPoint(_points.Select(p => (Point)p.Nts).ToArray());
        }

        public IEnumerator<mpnPoint> GetEnumerator() => ((IEnumerable<mpnPoint>)_points).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
