/*
 * Object conversions built on System.Convert, used by the shapefile column readers to turn
 * attribute values into dates, doubles and integers.
 */
using System;

namespace TorraNor.LandeFen.CardManagers.Trimble
{
    internal static class Extensions
    {
        public static DateTime ToDateTime(this object o)
        {
            return Convert.ToDateTime(o);
        }

        public static double ToDouble(this object o)
        {
            return Convert.ToDouble(o);
        }

        public static int ToInt32(this object o)
        {
            return Convert.ToInt32(o);
        }
    }
}
