/*
 * Viper exporter that passes its base exporter the given output path with an "rxMaps" subfolder
 * appended.
 */
using TorraNor.LandeFen.CardManager.Exporter;
using System.IO;

namespace TorraNor.LandeFen.CardManagers.Raven
{
    public class ViperExporter : RavenExporter, ICardExporter
    {
        public ViperExporter(string outputPath, Export export = null)
            : base(Path.Combine(outputPath, "rxMaps"), export)
        { }
    }
}
