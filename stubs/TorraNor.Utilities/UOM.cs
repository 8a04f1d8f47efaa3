// Stand-in for the LandeFen host: TorraNor.Utilities.UOM units and their conversion.
using System;
using System.Collections.Generic;

namespace TorraNor.Utilities.UOM
{
    /// <summary>Units; a dimension's name (Distance, Mass, Time) stands for its base unit.</summary>
    public enum mpnUnits
    {
        Custom,
        Percent,
        PERCENT = Percent,
        Time,
        Distance,
        Meters,
        Centimeters,
        Feet,
        FeetFractional,
        SquareMeters,
        SquareCentimeters,
        Acres,
        Hectares,
        Mass,
        MASS = Mass,
        Pounds,
        MassPerTime,
        MASS_PER_AREA,
    }

    public class mpnUOM
    {
        private mpnUOM(mpnUnits category, mpnUnits unit)
        {
            Category = category;
            Unit = unit;
        }

        public mpnUnits Category { get; }
        public mpnUnits Unit { get; }

        public static mpnUOM GetUOM(mpnUnits category, mpnUnits unit)
        {
            return new mpnUOM(category, unit);
        }
    }

    public static class mpnUOMConverter
    {
        // unit -> (dimension, factor to the dimension's SI base unit)
        private static readonly Dictionary<mpnUnits, (string Dimension, double Factor)> _units = new Dictionary<mpnUnits, (string, double)>
        {
            { mpnUnits.Percent, ("ratio", 1d) },
            { mpnUnits.Time, ("time", 1d) },
            { mpnUnits.Distance, ("length", 1d) },
            { mpnUnits.Meters, ("length", 1d) },
            { mpnUnits.Centimeters, ("length", 0.01) },
            { mpnUnits.Feet, ("length", 0.3048) },
            { mpnUnits.FeetFractional, ("length", 0.3048) },
            { mpnUnits.SquareMeters, ("area", 1d) },
            { mpnUnits.SquareCentimeters, ("area", 0.0001) },
            { mpnUnits.Acres, ("area", 4046.8564224) },
            { mpnUnits.Hectares, ("area", 10000d) },
            { mpnUnits.Mass, ("mass", 1d) },
            { mpnUnits.Pounds, ("mass", 0.45359237) },
            { mpnUnits.MassPerTime, ("mass/time", 1d) },
            { mpnUnits.MASS_PER_AREA, ("mass/area", 1d) },
        };

        public static double ConvertUnits(double value, mpnUnits from, mpnUnits to)
        {
            if (from == to)
                return value;
            if (_units.TryGetValue(from, out var src) && _units.TryGetValue(to, out var dst) && src.Dimension == dst.Dimension)
                return value * src.Factor / dst.Factor;
            throw new InvalidOperationException($"Cannot convert {from} to {to}");
        }

        public static mpnUnits CreateCompositeUnit(mpnUnits numerator, mpnUnits denominator)
        {
            if (_units.TryGetValue(numerator, out var num) && _units.TryGetValue(denominator, out var den))
            {
                foreach (var unit in _units)
                {
                    if (unit.Value.Dimension == num.Dimension + "/" + den.Dimension && unit.Value.Factor == num.Factor / den.Factor)
                        return unit.Key;
                }
            }
            return mpnUnits.Custom;
        }
    }
}
