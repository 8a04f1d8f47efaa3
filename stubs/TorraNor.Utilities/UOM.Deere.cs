// Stand-in for the LandeFen host: TorraNor.Utilities.UOM, continued: a unit's abbreviation, the unit codes Deere and ADAPT write
// ("m2", "prcnt", "gal1ac-1": a numerator, '1', a denominator and "-1"), and the unit extensions of texts and units (those of
// values are in UOMExtensions.cs).
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TorraNor.Utilities.UOM
{
    public partial class mpnUOM
    {
        /// <summary>The unit's symbol ("gal/ac"), or its name where it has none.</summary>
        public string Abbreviation => GetName(Unit, true);

        /// <summary>The unit's denominator (Hectares for kg/ha); Custom for a unit of one kind.</summary>
        public static mpnUnits GetDenominator(mpnUnits unit) => GetUOM(unit).Denominator;

        private static readonly Regex _perCode = new Regex(@"^(?<num>[A-Za-z0-9]+?)1(?<den>[A-Za-z]+)-1$");

        private static readonly Dictionary<string, mpnUnits> _codes = new Dictionary<string, mpnUnits>
        {
            { "m2", mpnUnits.SquareMeters }, { "cm2", mpnUnits.SquareCentimeters }, { "prcnt", mpnUnits.Percent }, { "bu", mpnUnits.Bushels },
            { "seeds", mpnUnits.Kernel }, { "count", mpnUnits.Kernel }, { "s", mpnUnits.Time }, { "L", mpnUnits.Liter }, { "floz", mpnUnits.USOunce },
            { "qt", mpnUnits.USQuart }, { "pt", mpnUnits.USPint }, { "ton", mpnUnits.TONS },
        };

        /// <summary>A unit of a Deere (ADAPT) unit code; a code of one unit per another is their composite unit.</summary>
        private static bool TryGetDeereUnit(string code, out mpnUnits unit)
        {
            unit = mpnUnits.Custom;
            if (code == null)
                return false;
            if (_codes.TryGetValue(code, out unit))
                return true;
            Match match = _perCode.Match(code);
            if (!match.Success)
                return false;
            unit = mpnUOMConverter.CreateCompositeUnit(GetUnit(match.Groups["num"].Value), GetUnit(match.Groups["den"].Value));
            return true;
        }
    }

    public static class mpnUOMTextExtensions
    {
        /// <summary>The unit of a symbol or code.</summary>
        public static mpnUOM GetUOM(this string unit) => mpnUOM.GetUOM(unit);

        public static mpnUnits GetUnit(this string unit) => mpnUOM.GetUnit(unit);

        /// <summary>The unit of this one per the other (see <see cref="mpnUOM.GetUOM(mpnUnits, mpnUnits)"/>).</summary>
        public static mpnUOM GetUOM(this mpnUnits numerator, mpnUnits denominator) => mpnUOM.GetUOM(numerator, denominator);
    }
}
