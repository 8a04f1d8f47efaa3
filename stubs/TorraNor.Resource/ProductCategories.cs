// Stand-in for the LandeFen host: TorraNor.Resource.Data.ImpnProduct (its product types, as setup writers compare a product's category with them) and the product category row of a product.
using System;

namespace TorraNor.Resource.Data
{
    public interface ImpnProduct
    {
        public enum mpnProductType
        {
            Unspecified,
            Seed,
            Fertilizer,
            CropProtectionProducts,
            ApplicatorProducts,
        }
    }

    /// <summary>A product's category: the product's type (TorraNor.Utilities.Data.mpnProductType), compared with ImpnProduct's product types by name (see <see cref="mpnProductCategoryType"/>).</summary>
    public class ProductCategoriesRow
    {
        public ProductCategoriesRow(TorraNor.Utilities.Data.mpnProductType type)
        {
            ProductType = new mpnProductCategoryType(type);
        }

        public mpnProductCategoryType ProductType { get; }
    }
}
