// Stand-in for the LandeFen host: TorraNor.Resource.Data, the type of a product's category row. The parts compare it with the product types of their host generation (ImpnProduct's, TorraNor.UOM's) or with a number (a byte or int, the value of the Exporter's ProductType the newest writers cast); it holds the product's type and compares with each by name: any name of either value (an enumeration may give one value several, as Mix and TankMix), or the name the older generations give the type (Chemical is CropProtectionProducts and Agchem).
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorraNor.Resource.Data
{
    public readonly struct mpnProductCategoryType
    {
        /// <summary>Names of the older generations' types and the program's type each means.</summary>
        private static readonly Dictionary<string, string> OlderNames = new Dictionary<string, string>
        {
            { "CropProtectionProducts", "Chemical" }, { "Agchem", "Chemical" }, { "ApplicatorProducts", "Carrier" },
            { "ProductMix", "Mix" }, { "Variety", "Seed" }, { "C", "Crop" },
        };

        public mpnProductCategoryType(TorraNor.Utilities.Data.mpnProductType type)
        {
            Type = type;
        }

        /// <summary>The product's type in the program's data set.</summary>
        public TorraNor.Utilities.Data.mpnProductType Type { get; }

        private bool Is(Enum other)
        {
            string[] names = Names(Type);
            return Names(other).Any(n => names.Contains(n) || OlderNames.TryGetValue(n, out string name) && names.Contains(name));
        }

        private static string[] Names(Enum value)
        {
            return Enum.GetNames(value.GetType()).Where(n => Enum.Parse(value.GetType(), n).Equals(value)).ToArray();
        }

        public static bool operator ==(mpnProductCategoryType a, ImpnProduct.mpnProductType b) => a.Is(b);
        public static bool operator !=(mpnProductCategoryType a, ImpnProduct.mpnProductType b) => !a.Is(b);
        public static bool operator ==(mpnProductCategoryType a, TorraNor.UOM.mpnProductType b) => a.Is(b);
        public static bool operator !=(mpnProductCategoryType a, TorraNor.UOM.mpnProductType b) => !a.Is(b);
        public static bool operator ==(mpnProductCategoryType a, int b) => a.Is((TorraNor.LandeFen.CardManager.Exporter.ProductType)b);
        public static bool operator !=(mpnProductCategoryType a, int b) => !a.Is((TorraNor.LandeFen.CardManager.Exporter.ProductType)b);
        public static bool operator ==(mpnProductCategoryType a, byte b) => a == (int)b;
        public static bool operator !=(mpnProductCategoryType a, byte b) => a != (int)b;

        /// <summary>The product type of the same name, else of the older name that means it (a seed is Seed, not Variety); the enumeration's first member (none) where it has neither.</summary>
        public static explicit operator TorraNor.UOM.mpnProductType(mpnProductCategoryType a)
        {
            return Enum.GetValues<TorraNor.UOM.mpnProductType>().OrderBy(t => OlderNames.ContainsKey(t.ToString())).FirstOrDefault(t => a.Is(t));
        }

        public override bool Equals(object obj) => obj is mpnProductCategoryType other ? Type == other.Type : obj is Enum e && Is(e);
        public override int GetHashCode() => Type.GetHashCode();
        public override string ToString() => Type.ToString();
    }
}
