/*
 * Points the shared Raven exporter at a fixed subfolder path, outputPath/ePro/WorkOrders/rxMaps.
 * The export argument is optional and defaults to null.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.FieldOps;
using TorraNor.Geometry;
using TorraNor.Resource.Data;
using TorraNor.Resource.Interfaces;
using TorraNor.Utilities;
using Newtonsoft.Json;
using System.IO;

namespace TorraNor.LandeFen.CardManagers.Raven
{
    public class EnvizioExporter : RavenExporter, ICardExporter
    {
        public EnvizioExporter(string outputPath, Export export = null)
            : base(Path.Combine(outputPath, "ePro", "WorkOrders", "rxMaps"), export) { }
    }
}
