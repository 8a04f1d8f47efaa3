/*
 * Writes GS4 shapefiles. The base exporter works under outputPath\Rx, while variety-locator layers
 * go beside it under outputPath\ProductLayers.
 */
using System.Collections.Generic;
using System.IO;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.GIS.DataProviders.Shapefile;


namespace TorraNor.LandeFen.CardManagers.Deere
{
    class GS4ShapefileExporter : ShapefileExporter, ICardExporter
    {
        private readonly string _rawOutputPath;

        public GS4ShapefileExporter(string outputPath, Export export = null) : base(Path.Combine(outputPath, "Rx"), export)
        {
            _rawOutputPath = outputPath;
        }

        public void ExportVarietyLocator(GIS.Data.mpnGISFeatureSet varietyLayerFeatureSet, IEnumerable<Product> allVarieties, Grower grower, Farm farm, Field field, int year)
        {
            var varietyLayer = new GS4VarietyLocatorLayer(varietyLayerFeatureSet, allVarieties, grower, farm, field, year);
            varietyLayer.PrepareLayer();

            // Prepares the layer and then writes one shapefile named after the grower, farm and
            // field; for example, grower A, farm B and field C give ProductLayers\A_B_C.shp.
            mpnShapefileWriter.Write(Path.Combine(_rawOutputPath, "ProductLayers", grower.Name + "_" + farm.Name + "_" + field.Name + ".shp"), varietyLayer.OutputFeatureSet);
        }
    }
}
