using TorraNor.Geometry;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    /// <summary>
    /// Great-circle helpers on a sphere of mean radius. Points are X = longitude and Y = latitude,
    /// in degrees.
    /// </summary>
    static class Haversine
    {
        const double averageEarthRadius = 6371000; // meters

        /// <summary>
        /// Converts radians to degrees and wraps the result into [-180, 180). π gives -180, because
        /// 180 + 540 is 720, which wraps to 0.
        /// </summary>
        static double FixLon(double lon)
        {
            return ((lon * 180 / System.Math.PI + 540) % 360) - 180;
        }

        /// <summary>
        /// Converts radians to degrees without wrapping, because latitude from Asin or Atan2 is
        /// already within ±90.
        /// </summary>
        static double FixLat(double lat)
        {
            return lat * 180 / System.Math.PI;
        }

        static (double lon, double lat) FixLonLat(double lon, double lat)
        {
            return (FixLon(lon), FixLat(lat));
        }

        /// <summary>
        /// Compute the heading from the first point to the second in degrees
        /// </summary>
        public static double Bearing(double lon1, double lat1, double lon2, double lat2)
        {
            double dLon = (lon2 - lon1) * System.Math.PI / 180;

            lat1 = lat1 * System.Math.PI / 180;
            lat2 = lat2 * System.Math.PI / 180;
            var tmp = System.Math.Cos(lat2);

            double y = System.Math.Sin(dLon) * tmp;
            double x = System.Math.Cos(lat1) * System.Math.Sin(lat2) - System.Math.Sin(lat1) * tmp * System.Math.Cos(dLon);

            return FixLon(System.Math.Atan2(y, x));
        }

        /// <summary>
        /// Compute the heading between two points in degrees
        /// </summary>
        public static double Bearing(mpnPoint pt1, mpnPoint pt2)
        {
            return Bearing(pt1.X, pt1.Y, pt2.X, pt2.Y);
        }

        /// <summary>
        /// Calculate the distance between two points in meters
        /// </summary>
        public static double Distance(double lon1, double lat1, double lon2, double lat2)
        {
            lat1 = lat1 * System.Math.PI / 180;
            lat2 = lat2 * System.Math.PI / 180;
            double deltaLat = lat2 - lat1;
            double deltaLon = (lon2 - lon1) * System.Math.PI / 180;

            var tmp1 = System.Math.Sin(deltaLat / 2);
            var tmp2 = System.Math.Sin(deltaLon / 2);

            double a = tmp1 * tmp1 + System.Math.Cos(lat1) * System.Math.Cos(lat2) * tmp2 * tmp2;
            double c = 2 * System.Math.Atan2(System.Math.Sqrt(a), System.Math.Sqrt(1 - a));

            return averageEarthRadius * c;
        }

        /// <summary>
        /// Calculate the distance between two points in meters
        /// </summary>
        public static double Distance(mpnPoint pt1, mpnPoint pt2)
        {
            return Distance(pt1.X, pt1.Y, pt2.X, pt2.Y);
        }

        /// <summary>
        /// Get the point half way between pt1 and pt2
        /// </summary>
        public static (double lon, double lat) Midpoint(double lon1, double lat1, double lon2, double lat2)
        {
            var dlat = (lon2 - lon1) * System.Math.PI / 180;

            lon1 = lon1 * System.Math.PI / 180;
            lat1 = lat1 * System.Math.PI / 180;
            lat2 = lat2 * System.Math.PI / 180;

            var tmp1 = System.Math.Cos(lat1);
            var tmp2 = System.Math.Cos(lat2);
            var tmp3 = tmp2 * System.Math.Cos(dlat);
            var tmp4 = tmp2 * System.Math.Sin(dlat);

            return FixLonLat(lon1 + System.Math.Atan2(tmp4, tmp1 + tmp3), System.Math.Atan2(System.Math.Sin(lat1) + System.Math.Sin(lat2), System.Math.Sqrt((tmp1 + tmp3) * (tmp1 + tmp3) + tmp4 * tmp4)));
        }

        /// <summary>
        /// Get the point half way from pt1 to pt2
        /// </summary>
        public static mpnPoint Midpoint(mpnPoint pt1, mpnPoint pt2)
        {
            var (lon, lat) = Midpoint(pt1.X, pt1.Y, pt2.X, pt2.Y);
            return new mpnPoint(lon, lat);
        }

        /// <summary>
        /// Given a lon, lat, heading in degrees, and distance in meters, calculate the point from the offset
        /// </summary>
        public static (double lon, double lat) Offset(double lon, double lat, double heading, double distance)
        {
            heading *= System.Math.PI / 180;
            distance = distance / averageEarthRadius;

            lon *= System.Math.PI / 180;
            lat *= System.Math.PI / 180;

            var sinHeading = System.Math.Sin(heading);
            var cosHeading = System.Math.Cos(heading);
            var sinDistance = System.Math.Sin(distance);
            var cosDistance = System.Math.Cos(distance);
            var sinLat = System.Math.Sin(lat);
            var cosLat = System.Math.Cos(lat);

            var newLat = System.Math.Asin(sinLat * cosDistance + cosLat * sinDistance * cosHeading);

            return FixLonLat(lon + System.Math.Atan2(sinHeading * sinDistance * cosLat, cosDistance - sinLat * System.Math.Sin(newLat)), newLat);
        }

        /// <summary>
        /// Given a Point, a heading in degrees, and a distance in meters, calculate the point from the offset
        /// </summary>
        public static mpnPoint Offset(mpnPoint point, double heading, double distance)
        {
            var (lon, lat) = Offset(point.X, point.Y, heading, distance);
            return new mpnPoint(lon, lat);
        }
    }
}
