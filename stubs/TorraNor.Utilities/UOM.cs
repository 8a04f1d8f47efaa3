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
        SqInches,
        Bushels,
        Millimeter,
        TONS,
        TonsPerAcre,
        CropYieldBushelsPerAcre,
        USFluidGallons,
        GallonsPerAcre,
        PoundsPerAcre,
        KilogramsPerAcre,
        /// <summary>The kind of a volume rate's numerator (see <see cref="mpnUOM.GetNumerator"/>).</summary>
        LiquidVolume,
        /// <summary>The kind of a seed (count) rate's numerator.</summary>
        SeedWeightMass,
        KilogramsPerSecond,
        LitersPerSecond,
        CubicMetersPerSecond,
        MetricTons,
        MetricTonsPerHectare,
        PercentByMass,
        PercentByVolume,
        MassPerVolume,
        USOunce,
        USQuart,
        USPint,
        KernelsPerAcre,
        CubicFeet,
        /// <summary>Cubic meters.</summary>
        M3,
        Milligrams,
        /// <summary>A fraction: 1 is 100 percent.</summary>
        Ratio,
        mass = Mass,
        percent = Percent,
        SquareCentimeter = SquareCentimeters,
        Acre = Acres,
        Hectare = Hectares,
        Foot = Feet,
        Kilogram = Mass,
        Meter = Meters,
        Unknown = Undefined,
        CENTIMETER_SQUARED = SquareCentimeters,
        UOM_CM2 = SquareCentimeters,
        ACRE = Acres,
        UOM_ACRE = Acres,
        CropYieldMassPerArea_KilogramsPerHectare = KilogramsPerHectare,
        Moisture_Fraction = Percent,
        Unitless = NoUnits,
        Liters = Liter,
        Kilograms = Mass,
        kg = Mass,
        Gallons = USFluidGallons,
        USGallon = USFluidGallons,
        USPound = Pounds,
        USBushel = Bushels,
        USTon = TONS,
        Seeds = Kernel,
        USBillionSeeds = Kernel,
        PerAcre = Acres,
        M = Meters,
        MetersSquared = SquareMeters,
        PercentFraction = Percent,
        Seconds = Time,
        Ounce = USOunce,
        None = NoUnits,
        /// <summary>Feet as CNH logs them.</summary>
        CNHFeet = Feet,
        /// <summary>Survey inches, taken as inches.</summary>
        uomInchesSurvey = Inches,
        uomCentimeters = Centimeters,
        uomAcres = Acres,
        uomHectares = Hectares,
        Pound = Pounds,
        SolidPound = Pounds,
        LiquidGallon = USFluidGallons,
        LiquidOunce = USOunce,
        Fluid_ounces = USOunce,
        Seed = Kernel,
        US_tons = TONS,
        NotSet = Undefined,
        Ha = Hectares,
        KG = Mass,
        BUSHELS = Bushels,
        ACRES = Acres,
        FEET = Feet,
        METERS = Meters,
        CENTIMETERS = Centimeters,
        Centimeter = Centimeters,
        MassMetricTonnes = MetricTons,
        Area_ha = Hectares,
        VolumeMetric = Liter,
        Pieces = Kernel,
        DecimalRatio = NoUnits,
        Actual = Centimeters,
    }

    /// <summary>What a unit's numerator measures.</summary>
    public enum mpnDomains
    {
        Other,
        Mass,
        Density,
        Length,
        /// <summary>Parts per million.</summary>
        PPM,
    }

    public partial class mpnUOM
    {
        private mpnUOM(mpnUnits category, mpnUnits unit)
        {
            Category = category;
            Unit = unit;
        }

        public mpnUnits Category { get; }
        public mpnUnits Unit { get; }

        /// <summary>The unit's numerator (Kilogram for kg/ha), or for a unit of one kind the dimension of it (Mass for lb).</summary>
        public mpnUnits Numerator => mpnUOMConverter.Composites.TryGetValue(Unit, out var c) ? c.Numerator : Category;

        /// <summary>The unit's denominator (Hectares for kg/ha); Custom for a unit of one kind.</summary>
        public mpnUnits Denominator => mpnUOMConverter.Composites.TryGetValue(Unit, out var c) ? c.Denominator : mpnUnits.Custom;

        /// <summary>Mass for a mass (per area), Length for a length, Density for a volume per area.</summary>
        public mpnDomains Domain
        {
            get
            {
                mpnUnits numerator = Numerator;
                if (numerator == mpnUnits.Mass || mpnUOMConverter.GetDimension(numerator) == mpnUnits.Mass)
                    return mpnDomains.Mass;
                if (mpnUOMConverter.GetDimension(Unit) == mpnUnits.Distance)
                    return mpnDomains.Length;
                return numerator == mpnUnits.Liter ? mpnDomains.Density : mpnDomains.Other;
            }
        }

        public static mpnUOM GetUOM(mpnUnits unit)
        {
            return new mpnUOM(mpnUOMConverter.GetDimension(unit), unit);
        }

        /// <summary>The unit of a text such as "lb/ac"; its category is the dimension of the numerator, Custom when unknown.</summary>
        public static mpnUOM GetUOM(string unit)
        {
            return new mpnUOM(mpnUOMConverter.GetDimension(GetUnit((unit ?? "").Split('/')[0].Trim())), GetUnit(unit));
        }

        /// <summary>The unit of the first per the second where there is one (kernels per hectare), else the second, of the first's category (bushels of mass).</summary>
        public static mpnUOM GetUOM(mpnUnits category, mpnUnits unit)
        {
            mpnUnits composite = mpnUOMConverter.CreateCompositeUnit(category, unit);
            return new mpnUOM(category, composite == mpnUnits.Custom ? unit : composite);
        }

        public static mpnUnits GetUnit(mpnUnits unit)
        {
            return unit;
        }

        /// <summary>What the unit measures (see <see cref="Domain"/>).</summary>
        public static mpnDomains GetDomain(mpnUnits unit)
        {
            return GetUOM(unit).Domain;
        }

        /// <summary>The unit of a symbol ("cm", "inch", "lb/second") or name; Custom when unknown.</summary>
        public static mpnUnits GetUnit(string symbol)
        {
            if (_symbols.TryGetValue(symbol ?? "", out mpnUnits unit))
                return unit;
            if (TryGetDeereUnit(symbol, out unit))
                return unit;
            string[] parts = (symbol ?? "").Split('/');
            if (parts.Length == 2)
                return mpnUOMConverter.CreateCompositeUnit(GetUnit(parts[0]), GetUnit(parts[1]));
            return Enum.TryParse(symbol, true, out unit) ? unit : mpnUnits.Custom;
        }

        /// <summary>LiquidVolume for a volume (per area), SeedWeightMass for a count of seeds (per area), else the dimension of the numerator.</summary>
        public static mpnUnits GetNumerator(mpnUnits unit)
        {
            mpnUnits numerator = mpnUOMConverter.Composites.TryGetValue(unit, out var c) ? c.Numerator : unit;
            string dimension = mpnUOMConverter.GetDimensionName(numerator);
            return dimension == "volume" ? mpnUnits.LiquidVolume : dimension == "count" ? mpnUnits.SeedWeightMass : mpnUOMConverter.GetDimension(numerator);
        }

        /// <summary>The unit's symbol ("gal/ac"), or its name where it has none.</summary>
        public static string GetName(mpnUnits unit, bool abbreviated)
        {
            if (mpnUOMConverter.Composites.TryGetValue(unit, out var c))
                return GetName(c.Numerator, abbreviated) + "/" + GetName(c.Denominator, abbreviated);
            foreach (var symbol in _symbols)
            {
                if (symbol.Value == unit)
                    return symbol.Key;
            }
            return unit.ToString();
        }

        private static readonly Dictionary<string, mpnUnits> _symbols = new Dictionary<string, mpnUnits>(StringComparer.OrdinalIgnoreCase)
        {
            { "m", mpnUnits.Meters }, { "cm", mpnUnits.Centimeters }, { "ft", mpnUnits.Feet }, { "inch", mpnUnits.Inches }, { "in", mpnUnits.Inches }, { "in2", mpnUnits.SqInches },
            { "ac", mpnUnits.Acres }, { "ha", mpnUnits.Hectares }, { "kg", mpnUnits.Kilogram }, { "lb", mpnUnits.Pounds }, { "mm", mpnUnits.Millimeter }, { "l", mpnUnits.Liter }, { "t", mpnUnits.TONS }, { "%", mpnUnits.Percent }, { "gal", mpnUnits.USFluidGallons },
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
            { mpnUnits.Kernel, ("count", 1d) },
            { mpnUnits.Liter, ("volume", 0.001) },
            { mpnUnits.bushelUS_Wheat, ("mass", 27.2155422) },
            { mpnUnits.PoundsPerSecond, ("mass/time", 0.45359237) },
            { mpnUnits.KilometersPerHour, ("length/time", 1000d / 3600d) },
            { mpnUnits.KernelsPerHectare, ("count/area", 1d / 10000d) },
            { mpnUnits.KilogramsPerHectare, ("mass/area", 1d / 10000d) },
            { mpnUnits.LitersPerHectare, ("volume/area", 0.001 / 10000d) },
            { mpnUnits.AcresPerMinute, ("area/time", 4046.8564224 / 60d) },
            { mpnUnits.SqInches, ("area", 0.00064516) },
            { mpnUnits.Bushels, ("volume", 0.035239070166880) },
            { mpnUnits.Millimeter, ("length", 0.001) },
            { mpnUnits.TONS, ("mass", 907.18474) },
            { mpnUnits.TonsPerAcre, ("mass/area", 907.18474 / 4046.8564224) },
            { mpnUnits.KilogramsPerSecond, ("mass/time", 1d) },
            { mpnUnits.LitersPerSecond, ("volume/time", 0.001) },
            { mpnUnits.CubicMetersPerSecond, ("volume/time", 1d) },
            { mpnUnits.MetricTons, ("mass", 1000d) },
            { mpnUnits.MetricTonsPerHectare, ("mass/area", 1000d / 10000d) },
            { mpnUnits.PercentByMass, ("ratio", 1d) },
            { mpnUnits.PercentByVolume, ("ratio", 1d) },
            { mpnUnits.MassPerVolume, ("mass/volume", 1d) },
            { mpnUnits.Milligrams, ("mass", 0.000001) },
            { mpnUnits.Ratio, ("ratio", 100d) },
            { mpnUnits.USFluidGallons, ("volume", 0.003785411784) },
            { mpnUnits.M3, ("volume", 1d) },
            { mpnUnits.GallonsPerAcre, ("volume/area", 0.003785411784 / 4046.8564224) },
            { mpnUnits.PoundsPerAcre, ("mass/area", 0.45359237 / 4046.8564224) },
            { mpnUnits.KilogramsPerAcre, ("mass/area", 1d / 4046.8564224) },
            { mpnUnits.KernelsPerAcre, ("count/area", 1d / 4046.8564224) },
            { mpnUnits.USOunce, ("volume", 0.0000295735295625) },
            { mpnUnits.USQuart, ("volume", 0.000946352946) },
            { mpnUnits.USPint, ("volume", 0.000473176473) },
            { mpnUnits.CubicFeet, ("volume", 0.028316846592) },
        };

        /// <summary>The units made of one unit per another.</summary>
        internal static readonly Dictionary<mpnUnits, (mpnUnits Numerator, mpnUnits Denominator)> Composites = new Dictionary<mpnUnits, (mpnUnits, mpnUnits)>
        {
            { mpnUnits.KernelsPerHectare, (mpnUnits.Kernel, mpnUnits.Hectares) },
            { mpnUnits.KilogramsPerHectare, (mpnUnits.Kilogram, mpnUnits.Hectares) },
            { mpnUnits.LitersPerHectare, (mpnUnits.Liter, mpnUnits.Hectares) },
            { mpnUnits.TonsPerAcre, (mpnUnits.TONS, mpnUnits.Acres) },
            { mpnUnits.MetricTonsPerHectare, (mpnUnits.MetricTons, mpnUnits.Hectares) },
            { mpnUnits.PoundsPerSecond, (mpnUnits.Pounds, mpnUnits.Time) },
            { mpnUnits.GallonsPerAcre, (mpnUnits.USFluidGallons, mpnUnits.Acres) },
            { mpnUnits.PoundsPerAcre, (mpnUnits.Pounds, mpnUnits.Acres) },
            { mpnUnits.KilogramsPerAcre, (mpnUnits.Kilogram, mpnUnits.Acres) },
            { mpnUnits.KernelsPerAcre, (mpnUnits.Kernel, mpnUnits.Acres) },
        };

        public static double GetConversionRate(mpnUnits from, mpnUnits to)
        {
            return ConvertUnits(1d, from, to);
        }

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

        public static double ConvertUnits(double value, string from, mpnUnits to)
        {
            return ConvertUnits(value, mpnUOM.GetUnit(from), to);
        }

        public static double ConvertUnits(double value, string from, string to)
        {
            return ConvertUnits(value, mpnUOM.GetUnit(from), mpnUOM.GetUnit(to));
        }

        internal static string GetDimensionName(mpnUnits unit)
        {
            return _units.TryGetValue(unit, out var u) ? u.Dimension : null;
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

    /// <summary>Units by the names an exporter gives them.</summary>
    public static class mpnNamedUnits
    {
        public const mpnUnits Pounds = mpnUnits.Pounds;
        public const mpnUnits Kilograms = mpnUnits.Kilogram;
        public const mpnUnits AcreUs = mpnUnits.Acres;
        public const mpnUnits USFluidGallons = mpnUnits.USFluidGallons;
    }
}
