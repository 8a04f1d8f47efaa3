// Stand-in for the LandeFen host: TorraNor.Resource.Data, the type of a product's category row. The parts compare it with the product types of their host generation (ImpnProduct's, TorraNor.UOM's) or with a number (a byte or int, the value of the Exporter's ProductType the newest writers cast); it holds the product's type and compares with each by name.
using System;

namespace TorraNor.Resource.Data
{
    public readonly struct mpnProductCategoryType : IEquatable<mpnProductCategoryType>
    {
        public mpnProductCategoryType(TorraNor.Utilities.Data.mpnProductType type)
        {
            Type = type;
        }

        /// <summary>The product's type in the program's data set.</summary>
        public TorraNor.Utilities.Data.mpnProductType Type { get; }

        private bool Is(Enum other) => string.Equals(Type.ToString(), other.ToString(), StringComparison.Ordinal);

        public static bool operator ==(mpnProductCategoryType a, ImpnProduct.mpnProductType b) => a.Is(b);
        public static bool operator !=(mpnProductCategoryType a, ImpnProduct.mpnProductType b) => !a.Is(b);
        public static bool operator ==(mpnProductCategoryType a, TorraNor.UOM.mpnProductType b) => a.Is(b);
        public static bool operator !=(mpnProductCategoryType a, TorraNor.UOM.mpnProductType b) => !a.Is(b);
        public static bool operator ==(mpnProductCategoryType a, int b) => a.Is((TorraNor.LandeFen.CardManager.Exporter.ProductType)b);
        public static bool operator !=(mpnProductCategoryType a, int b) => !a.Is((TorraNor.LandeFen.CardManager.Exporter.ProductType)b);
        public static bool operator ==(mpnProductCategoryType a, byte b) => a == (int)b;
        public static bool operator !=(mpnProductCategoryType a, byte b) => a != (int)b;

        /// <summary>The product type of that name; the enumeration's first member (none) where it has no such name.</summary>
        public static explicit operator TorraNor.UOM.mpnProductType(mpnProductCategoryType a) => Enum.TryParse(a.Type.ToString(), out TorraNor.UOM.mpnProductType t) ? t : default;

        public bool Equals(mpnProductCategoryType other) => Type == other.Type;
        public override bool Equals(object obj) => obj is mpnProductCategoryType other ? Equals(other) : obj is Enum e && Is(e);
        public override int GetHashCode() => Type.GetHashCode();
        public override string ToString() => Type.ToString();
    }
}
