using System;
using System.Collections.Generic;
using TorraNor.Utilities.UOM;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    /// <summary>The Deere unit codes of the program's units: "gal", "ac", and for a unit of one per another the numerator's code, "1",
    /// the denominator's code and "-1" ("gal1ac-1").</summary>
    public static class DeereUnits
    {
        private static readonly Dictionary<mpnUnits, string> _codes = new Dictionary<mpnUnits, string>
        {
            { mpnUnits.Millimeter, "mm" }, { mpnUnits.Centimeters, "cm" }, { mpnUnits.Meters, "m" }, { mpnUnits.Inches, "in" }, { mpnUnits.Feet, "ft" },
            { mpnUnits.SquareMeters, "m2" }, { mpnUnits.Acres, "ac" }, { mpnUnits.Hectares, "ha" },
            { mpnUnits.Mass, "kg" }, { mpnUnits.Pounds, "lb" }, { mpnUnits.MetricTons, "t" }, { mpnUnits.TONS, "ton" },
            { mpnUnits.Liter, "L" }, { mpnUnits.USFluidGallons, "gal" }, { mpnUnits.USQuart, "qt" }, { mpnUnits.USPint, "pt" }, { mpnUnits.USOunce, "floz" },
            { mpnUnits.Bushels, "bu" }, { mpnUnits.Kernel, "seeds" }, { mpnUnits.Percent, "prcnt" }, { mpnUnits.Time, "s" },
        };

        /// <summary>The unit's Deere code; a unit Deere has no code for is refused.</summary>
        public static string GetDeereUnitString(this mpnUnits unit)
        {
            mpnUOM uom = mpnUOM.GetUOM(unit);
            if (uom.Denominator != mpnUnits.Custom)
            {
                return GetCode(uom.Numerator) + "1" + GetCode(uom.Denominator) + "-1";
            }
            return GetCode(unit);
        }

        private static string GetCode(mpnUnits unit)
        {
            if (_codes.TryGetValue(unit, out string code))
            {
                return code;
            }
            throw new NotSupportedException($"Deere has no unit for {unit}");
        }
    }
}
