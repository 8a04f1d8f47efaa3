/*
 * Configures the ISO card exporter base with a caller-chosen compatibility; output path and
 * optional export pass through unchanged.
 */
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.LandeFen.CardManager.ISO;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
    public class CNHISOCardExporter : ISOCardExporter, ICardExporter
    {

        public CNHISOCardExporter(string outputPath, ISOCompatibility compatibility, Export export = null)
            : base(outputPath, export)
        {
            Compatibility = compatibility;
        }
    }
}
