// Stand-in for the LandeFen host: TorraNor.LandeFen.CardManager.mpnCardWriter's variety layer of a crop zone for its exporter: the crop zone's
// layer with a "Variety" column, its variety names turned into the keys of the crop's products of those names.
using System.Linq;
using TorraNor.GIS.Data;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.Resource.Data;
using TorraNor.Utilities;

namespace TorraNor.LandeFen.CardManager
{
    public static class mpnCardWriterVarietyLayers
    {
        /// <summary>The crop zone's variety layer, or null when it has none; zones of a variety not in the products are left out with a warning.</summary>
        public static VarietyLayer CreateVarietyLayerForExport(this mpnCardWriter writer, mpnResourceDataSet.CropZoneRow cropZone, mpnDiagnostics diagnostics)
        {
            mpnResourceDataSet.LayerRow layer = writer.ResourceDataSet.Layer.FirstOrDefault(l => l.DomainKey == cropZone.Key && l.GISFeatureSet != null && l.GISFeatureSet.Attributes.Contains("Variety"));
            if (layer == null)
                return null;
            var varieties = new mpnGISVectorFeatureSet();
            varieties.Attributes.Add("Variety", typeof(string), 36, 0);
            foreach (mpnGISFeature zone in layer.GISFeatureSet)
            {
                string name = zone["Variety"] as string;
                mpnProductDataSet.ProductsRow product = writer.ProductDataSet.Products.FirstOrDefault(p => p.Name == name && p.CropKey == cropZone.CropKey);
                if (product == null)
                    diagnostics.Add(mpnDiagnosticType.Warning, $"Variety '{name}' was not found in the product list", cropZone.GetContext(), nameof(CreateVarietyLayerForExport));
                else
                    varieties.AddFeature(zone.Geometry)["Variety"] = product.ProductKey.ToString();
            }
            Field field = writer.Exporter?.Export.ResourceCatalog.GetFieldByKey(cropZone.Key);
            return new VarietyLayer { FieldKey = cropZone.Key, Field = field, SourceFeatureSet = varieties, DesiredCellSizeInMeters = writer.Configuration.CellSizeMeters };
        }
    }
}
