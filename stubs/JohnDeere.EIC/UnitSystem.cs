// Stand-in for Deere's proprietary JohnDeere.UnitSystem (part of the EIC SDK): units by their domain ID ("m", "ac", "prcnt",
// "gal1ac-1": a numerator, '1', a denominator and "-1") and numbers in a unit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace JohnDeere.UnitSystem
{
    public class UnitOfMeasure
    {
        internal UnitOfMeasure(string domainID)
        {
            DomainID = domainID;
        }

        /// <summary>The unit's code, such as "m" or "gal1ac-1".</summary>
        public string DomainID { get; }

        public override string ToString() => DomainID;
    }

    /// <summary>The units the SDK knows.</summary>
    public class UnitSystemManager
    {
        public static UnitSystemManager Instance { get; } = new UnitSystemManager();

        public UnitOfMeasureCatalog UnitOfMeasures { get; } = new UnitOfMeasureCatalog();
    }

    /// <summary>The units by code: a base unit, or a base unit per another ("lb1bu-1"); any other code is unknown.</summary>
    public class UnitOfMeasureCatalog
    {
        private static readonly HashSet<string> _baseUnits = new HashSet<string>
        {
            "mm", "cm", "m", "km", "in", "ft", "yd", "mi", "m2", "ac", "ha", "arcdeg", "prcnt", "ms", "s", "min", "hr",
            "mg", "g", "kg", "t", "lb", "oz", "ton", "mL", "L", "floz", "pt", "qt", "gal", "bu", "seeds", "count", "C", "F",
        };

        private static readonly Regex _composite = new Regex(@"^(?<num>[A-Za-z0-9]+?)1(?<den>[A-Za-z]+)-1$");
        private readonly Dictionary<string, UnitOfMeasure> _units = new Dictionary<string, UnitOfMeasure>();

        public UnitOfMeasure this[string domainID]
        {
            get
            {
                if (!_units.TryGetValue(domainID ?? "", out UnitOfMeasure unit))
                {
                    if (!IsKnown(domainID))
                        throw new KeyNotFoundException($"Unknown unit of measure '{domainID}'");
                    _units[domainID] = unit = new UnitOfMeasure(domainID);
                }
                return unit;
            }
        }

        private static bool IsKnown(string code)
        {
            if (string.IsNullOrEmpty(code))
                return false;
            if (_baseUnits.Contains(code))
                return true;
            Match match = _composite.Match(code);
            return match.Success && _baseUnits.Contains(match.Groups["num"].Value) && _baseUnits.Contains(match.Groups["den"].Value);
        }
    }

    /// <summary>A value in a unit; the SDK converts nothing here, so the target value and unit are the source's.</summary>
    public class BaseNumber
    {
        public BaseNumber(double value, UnitOfMeasure unitOfMeasure)
        {
            SourceValue = value;
            SourceUnitOfMeasure = unitOfMeasure ?? throw new ArgumentNullException(nameof(unitOfMeasure));
        }

        public double SourceValue { get; set; }
        public UnitOfMeasure SourceUnitOfMeasure { get; }
        public double TargetValue => SourceValue;
        public UnitOfMeasure TargetUnitOfMeasure => SourceUnitOfMeasure;

        public override string ToString() => SourceValue.ToString(CultureInfo.InvariantCulture) + " " + SourceUnitOfMeasure.DomainID;
    }
}
