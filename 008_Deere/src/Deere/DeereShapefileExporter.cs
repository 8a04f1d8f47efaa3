/*
 * Shapefile exporter for the Deere card manager that writes everything into an "Rx" subfolder of
 * the given output path.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.FieldOps;
using System.IO;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    public class DeereShapefileExporter : ShapefileExporter, ICardExporter
    {
        /// <summary>
        /// The base exporter receives outputPath joined with "Rx", so an outputPath of C:\Out sends
        /// files to C:\Out\Rx.
        /// </summary>
        public DeereShapefileExporter(string outputPath, Export export = null) : base(Path.Combine(outputPath, "Rx"), export)
        {
        }
    }
}
