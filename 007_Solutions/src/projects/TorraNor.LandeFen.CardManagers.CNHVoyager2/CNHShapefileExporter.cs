/*
 * A shapefile exporter that writes into a "Shapefile" subfolder of the given output path.
 */
using System.IO;
using TorraNor.LandeFen.CardManager.Exporter;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{

    public class CNHShapefileExporter : ShapefileExporter, ICardExporter
    {
        public CNHShapefileExporter(string outputPath, Export export = null)
            : base(Path.Combine(outputPath, "Shapefile"), export)
        {

        }
    }
}
