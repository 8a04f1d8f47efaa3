// Stand-in for the LandeFen host: TorraNor.UOM, the units of the ISO TaskData model and readers (the older home of the host's units; the newer is TorraNor.Utilities.UOM).
using System;
using System.Collections.Generic;

namespace TorraNor.UOM
{
    public enum mpnUnits
    {
        Unknown,
        Mm,
        Cm,
        M,
        Feet,
        Inch,
        SquareMeter,
        /// <summary>Square centimeters: a site's width (cm) times its distance (cm).</summary>
        S,
        SquareCentimeter,
        Acre,
        /// <summary>Acres as the program displays them (US survey acres are taken as acres).</summary>
        DUSAcres,
        Hectare,
        Mg,
        Kg,
        Lb,
        Ton,
        Sec,
        Hr,
        Percent,
        /// <summary>Percentage points.</summary>
        Points,
        Ppm,
        Liter,
        KgPerSecond,
        KgPerHour,
        TonPerHour,
        LbPerSecond,
        TonPerHectare,
        KgPerHectare,
        LiterPerHectare,
        Minutes,
        Ounces,
        Millimeters = Mm,
        Kilogram = Kg,
        Second = Sec,
        None = Unknown,
        Acres = Acre,
        Hectares = Hectare,
        Pounds = Lb,
    }

    public enum mpnProductForm
    {
        Unknown,
        Harvested,
    }

    public enum mpnProductType
    {
        Unknown,
        /// <summary>A crop (harvested commodity).</summary>
        C,
        Agchem,
        Variety,
        ProductMix,
        Other,
        MicroNutrient,
        Seed,
        Plant,
        Biosolids,
    }

    public class mpnUOM
    {
        private mpnUOM(mpnUnits unit)
        {
            Unit = unit;
        }

        public mpnUnits Unit { get; }

        /// <summary>The unit of the first per the second (kg per second).</summary>
        public static mpnUOM GetUOM(mpnUnits numerator, mpnUnits denominator)
        {
            return new mpnUOM(mpnUOMConverter.CreateCompositeUnit(numerator, denominator));
        }

        public static mpnUnits GetUnit(mpnUnits unit)
        {
            return unit;
        }

        /// <summary>The unit of a symbol as ISO value presentations give it ("mm", "l/ha", "%", "t/h"); Unknown when unknown.</summary>
        public static mpnUnits GetUnit(string symbol)
        {
            return _symbols.TryGetValue((symbol ?? "").Trim(), out mpnUnits unit) ? unit : mpnUnits.Unknown;
        }

        private static readonly Dictionary<string, mpnUnits> _symbols = new Dictionary<string, mpnUnits>(StringComparer.OrdinalIgnoreCase)
        {
            { "mm", mpnUnits.Mm }, { "cm", mpnUnits.Cm }, { "m", mpnUnits.M }, { "ft", mpnUnits.Feet }, { "in", mpnUnits.Inch },
            { "m2", mpnUnits.SquareMeter }, { "ac", mpnUnits.Acre }, { "ha", mpnUnits.Hectare },
            { "mg", mpnUnits.Mg }, { "kg", mpnUnits.Kg }, { "lb", mpnUnits.Lb }, { "t", mpnUnits.Ton }, { "s", mpnUnits.Sec }, { "h", mpnUnits.Hr },
            { "%", mpnUnits.Percent }, { "ppm", mpnUnits.Ppm }, { "l", mpnUnits.Liter },
            { "kg/s", mpnUnits.KgPerSecond }, { "kg/h", mpnUnits.KgPerHour }, { "t/h", mpnUnits.TonPerHour }, { "lb/s", mpnUnits.LbPerSecond },
            { "t/ha", mpnUnits.TonPerHectare }, { "kg/ha", mpnUnits.KgPerHectare }, { "l/ha", mpnUnits.LiterPerHectare },
        };
    }

    public static class mpnUOMConverter
    {
        // unit -> (dimension, factor to the dimension's SI unit)
        private static readonly Dictionary<mpnUnits, (string Dimension, double Factor)> _units = new Dictionary<mpnUnits, (string, double)>
        {
            { mpnUnits.Mm, ("length", 0.001) }, { mpnUnits.Cm, ("length", 0.01) }, { mpnUnits.M, ("length", 1d) },
            { mpnUnits.Feet, ("length", 0.3048) }, { mpnUnits.Inch, ("length", 0.0254) },
            { mpnUnits.SquareMeter, ("area", 1d) }, { mpnUnits.S, ("area", 0.0001) }, { mpnUnits.SquareCentimeter, ("area", 0.0001) }, { mpnUnits.Acre, ("area", 4046.8564224) },
            { mpnUnits.DUSAcres, ("area", 4046.8564224) }, { mpnUnits.Hectare, ("area", 10000d) },
            { mpnUnits.Mg, ("mass", 0.000001) }, { mpnUnits.Kg, ("mass", 1d) }, { mpnUnits.Lb, ("mass", 0.45359237) }, { mpnUnits.Ton, ("mass", 1000d) },
            { mpnUnits.Sec, ("time", 1d) }, { mpnUnits.Hr, ("time", 3600d) },
            { mpnUnits.Minutes, ("time", 60d) }, { mpnUnits.Ounces, ("mass", 0.028349523125) },
            { mpnUnits.Percent, ("ratio", 0.01) }, { mpnUnits.Points, ("ratio", 0.01) }, { mpnUnits.Ppm, ("ratio", 0.000001) },
            { mpnUnits.Liter, ("volume", 0.001) },
            { mpnUnits.KgPerSecond, ("mass/time", 1d) }, { mpnUnits.KgPerHour, ("mass/time", 1d / 3600) }, { mpnUnits.TonPerHour, ("mass/time", 1000d / 3600) },
            { mpnUnits.LbPerSecond, ("mass/time", 0.45359237) },
            { mpnUnits.TonPerHectare, ("mass/area", 0.1) }, { mpnUnits.KgPerHectare, ("mass/area", 0.0001) }, { mpnUnits.LiterPerHectare, ("volume/area", 0.0000001) },
        };

        public static double ConvertUnits(double value, mpnUnits from, mpnUnits to)
        {
            if (from == to)
                return value;
            if (IsConvertible(from, to))
                return value * _units[from].Factor / _units[to].Factor;
            throw new InvalidOperationException($"Cannot convert {from} to {to}");
        }

        public static bool IsConvertible(mpnUnits from, mpnUnits to)
        {
            return _units.TryGetValue(from, out var src) && _units.TryGetValue(to, out var dst) && src.Dimension == dst.Dimension;
        }

        /// <summary>The unit of the numerator per the denominator; Unknown when there is none.</summary>
        public static mpnUnits CreateCompositeUnit(mpnUnits numerator, mpnUnits denominator)
        {
            if (_units.TryGetValue(numerator, out var num) && _units.TryGetValue(denominator, out var den))
            {
                foreach (var unit in _units)
                {
                    if (unit.Value.Dimension == num.Dimension + "/" + den.Dimension && Math.Abs(unit.Value.Factor - num.Factor / den.Factor) < 1e-12 * unit.Value.Factor)
                        return unit.Key;
                }
            }
            return mpnUnits.Unknown;
        }
    }
}
