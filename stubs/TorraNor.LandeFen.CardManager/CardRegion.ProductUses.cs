// Stand-in for the LandeFen host: TorraNor.LandeFen.CardManager card regions and fields, continued: the product use forms of the
// GreenStar readers and a field's card key.
using TorraNor.Utilities.UOM;

namespace TorraNor.LandeFen.CardManager
{
    public partial class mpnCardRegion
    {
        /// <summary>As the five-argument form, not a mix, with factor 1.</summary>
        public void SetProductUseValues(mpnCardProduct product, bool allSectionsInline)
        {
            SetProductUseValues(product, allSectionsInline, false, mpnUnits.Custom, 1d);
        }

        /// <summary>As the five-argument form, with factor 1; the area unit is that of the sites (square centimeters).</summary>
        public void SetProductUseValues(mpnCardProduct product, bool allSectionsInline, bool isMix, mpnUnits areaUnit)
        {
            SetProductUseValues(product, allSectionsInline, isMix, mpnUnits.Custom, 1d);
        }
    }

    public partial class mpnCardField
    {
        /// <summary>The card's key of the field, or null.</summary>
        public System.Guid? SrcKey { get; set; }
    }
}
