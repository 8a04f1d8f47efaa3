// Stand-in for the LandeFen host: TorraNor.Resource.Data.ProductTypes, the product categories a setup card writer tells products apart by.
namespace TorraNor.Resource.Data
{
    public static class ProductTypes
    {
        public const ImpnProduct.mpnProductType Fertilizer = ImpnProduct.mpnProductType.Fertilizer;
        /// <summary>Chemicals.</summary>
        public const ImpnProduct.mpnProductType CropProtectionProducts = ImpnProduct.mpnProductType.CropProtectionProducts;
        /// <summary>Products of the applicator itself (such as a carrier), not written.</summary>
        public const ImpnProduct.mpnProductType ApplicatorProducts = ImpnProduct.mpnProductType.ApplicatorProducts;
    }
}
