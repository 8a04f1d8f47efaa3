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
        Undefined,
        Inches,
        Kilogram,
        Kernel,
        Liter,
        bushelUS_Wheat,
        PoundsPerSecond,
        KilometersPerHour,
        KernelsPerHectare,
        KilogramsPerHectare,
        LitersPerHectare,
        AcresPerMinute,
        NoUnits,
        mass = Mass,
        percent = Percent,
        SquareCentimeter = SquareCentimeters,
        Acre = Acres,
        Hectare = Hectares,
        Foot = Feet,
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

        /// <summary>The dimension of the unit's numerator (Mass for "lb/ac").</summary>
        public mpnUnits Numerator => Category;

        /// <summary>The unit of a text such as "lb/ac"; its category is the dimension of the numerator, Custom when unknown.</summary>
        public static mpnUOM GetUOM(string unit)
        {
            return new mpnUOM(mpnUOMConverter.GetDimension(GetUnit((unit ?? "").Split('/')[0].Trim())), GetUnit(unit));
        }

        /// <summary>A unit of a dimension (Mass, Custom, ...), or else the unit of the first per the second.</summary>
        public static mpnUOM GetUOM(mpnUnits category, mpnUnits unit)
        {
            if (category == mpnUnits.Custom || category == mpnUnits.Mass || category == mpnUnits.Distance || category == mpnUnits.Time)
                return new mpnUOM(category, unit);
            return new mpnUOM(category, mpnUOMConverter.CreateCompositeUnit(category, unit));
        }

        /// <summary>The unit of a symbol ("cm", "inch", "lb/second") or name; Custom when unknown.</summary>
        public static mpnUnits GetUnit(string symbol)
        {
            if (_symbols.TryGetValue(symbol ?? "", out mpnUnits unit))
                return unit;
            return Enum.TryParse(symbol, true, out unit) ? unit : mpnUnits.Custom;
        }

        private static readonly Dictionary<string, mpnUnits> _symbols = new Dictionary<string, mpnUnits>(StringComparer.OrdinalIgnoreCase)
        {
            { "m", mpnUnits.Meters }, { "cm", mpnUnits.Centimeters }, { "ft", mpnUnits.Feet }, { "inch", mpnUnits.Inches }, { "in", mpnUnits.Inches },
            { "ac", mpnUnits.Acres }, { "ha", mpnUnits.Hectares }, { "kg", mpnUnits.Kilogram }, { "lb", mpnUnits.Pounds },
            { "lb/second", mpnUnits.PoundsPerSecond }, { "km/hour", mpnUnits.KilometersPerHour },
        };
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
            { mpnUnits.Inches, ("length", 0.0254) },
            { mpnUnits.Kilogram, ("mass", 1d) },
            { mpnUnits.Kernel, ("count", 1d) },
            { mpnUnits.Liter, ("volume", 0.001) },
            { mpnUnits.bushelUS_Wheat, ("mass", 27.2155422) },
            { mpnUnits.PoundsPerSecond, ("mass/time", 0.45359237) },
            { mpnUnits.KilometersPerHour, ("length/time", 1000d / 3600d) },
            { mpnUnits.KernelsPerHectare, ("count/area", 1d / 10000d) },
            { mpnUnits.KilogramsPerHectare, ("mass/area", 1d / 10000d) },
            { mpnUnits.LitersPerHectare, ("volume/area", 0.001 / 10000d) },
            { mpnUnits.AcresPerMinute, ("area/time", 4046.8564224 / 60d) },
        };

        public static double ConvertUnits(double value, mpnUnits from, mpnUnits to)
        {
            if (from == to)
                return value;
            if (_units.TryGetValue(from, out var src) && _units.TryGetValue(to, out var dst) && src.Dimension == dst.Dimension)
                return value * src.Factor / dst.Factor;
            throw new InvalidOperationException($"Cannot convert {from} to {to}");
        }

        public static double ConvertUnits(double value, mpnUnits from, string to)
        {
            return ConvertUnits(value, from, mpnUOM.GetUnit(to));
        }

        public static double ConvertUnits(double value, string from, string to)
        {
            return ConvertUnits(value, mpnUOM.GetUnit(from), mpnUOM.GetUnit(to));
        }

        /// <summary>Mass, Distance or Time for a unit of that dimension; the unit itself otherwise.</summary>
        internal static mpnUnits GetDimension(mpnUnits unit)
        {
            string dimension = _units.TryGetValue(unit, out var u) ? u.Dimension : null;
            return dimension == "mass" ? mpnUnits.Mass : dimension == "length" ? mpnUnits.Distance : dimension == "time" ? mpnUnits.Time : unit;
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
