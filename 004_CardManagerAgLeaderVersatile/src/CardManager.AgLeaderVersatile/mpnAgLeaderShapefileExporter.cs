/*
 * Shapefile exporter for AgLeader cards that adds nothing of its own and passes the output path
 * and export settings to ShapefileExporter.
 */
using TorraNor.LandeFen.CardManager.Exporter;

namespace TorraNor.LandeFen.CardManagers.AgLeaderVersatile
{
    public class AgLeaderShapefileExporter : ShapefileExporter, ICardExporter
    {
        public AgLeaderShapefileExporter(string outputPath,
                              Export export = null) :
            base(outputPath, export)
        {
        }
    }
}
