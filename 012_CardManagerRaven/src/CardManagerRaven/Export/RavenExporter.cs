using TorraNor.LandeFen.CardManager.Exporter;

namespace TorraNor.LandeFen.CardManagers.Raven
{
    /// <summary>The exporter of the Raven field computers' rx maps: each prescription as a shapefile with a rate column per product, and each field's boundary, in the folder the field computer reads them from.</summary>
    public class RavenExporter : ShapefileExporter, ICardExporter
    {
        public RavenExporter(string outputPath, Export export = null)
            : base(outputPath, export)
        { }
    }
}
