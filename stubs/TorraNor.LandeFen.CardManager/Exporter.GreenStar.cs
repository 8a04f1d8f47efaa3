// Stand-in for the LandeFen host: TorraNor.LandeFen.CardManager.Exporter, continued, as the GreenStar exporter takes it: a crop's
// commodity, a product's manufacturer key, seed crop key and mix total, the components of a mix with their carrier, and the cells a
// prescription was written as.
using System;
using TorraNor.GIS.Data;
using TorraNor.Utilities;

namespace TorraNor.LandeFen.CardManager.Exporter
{
    public partial class Crop
    {
        /// <summary>The commodity the crop is of; null when none.</summary>
        public string CommodityName { get; set; }
    }

    public partial class Product
    {
        /// <summary>As a mix component: whether it is the mix's carrier.</summary>
        public bool IsCarrier { get; set; }
        public Guid? ManufacturerKey { get; set; }
        /// <summary>The key of a seed's crop; empty when none.</summary>
        public Guid SeedCropKey => SeedCrop?.Key ?? Guid.Empty;
        /// <summary>A mix's total amount per unit of area, and its unit.</summary>
        public double MixTotalQuantity { get; set; }
        public string MixTotalQuanityUnit { get; set; }
    }

    /// <summary>A component of a mix, taken from the mix's <see cref="Product.MixComponents"/>: the product, its amount per unit of the mix
    /// and whether it is the carrier.</summary>
    public class MixComponent
    {
        public MixComponent(Product product)
        {
            Product = product;
        }

        public Product Product { get; }
        public bool IsCarrier => Product.IsCarrier;
        public double Quantity => Product.Quantity;
        public string QuantityUnit => Product.QuantityUnit;

        public static explicit operator MixComponent(Product product) => product == null ? null : new MixComponent(product);
    }

    public partial class Rx
    {
        /// <summary>What the writer made of the prescription, or null.</summary>
        public RxOutput Output { get; set; }
    }

    /// <summary>The cells a prescription was written as, and the card folder they went to.</summary>
    public class RxOutput
    {
        public RxOutput(mpnGISFeatureSet featureSet)
        {
            FeatureSet = featureSet;
        }

        public mpnGISFeatureSet FeatureSet { get; }
        public string FinalRxPath { get; set; }
    }
}
