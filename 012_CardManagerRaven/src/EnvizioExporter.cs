using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.LandeFen.CardManager.HoverAccessory;
using TorraNor.Data;
using TorraNor.FieldOps;
using TorraNor.FieldOps.TaskDocument;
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
        public EnvizioExporter(string outputPath, Exporter.Export export = null)
            : base(Path.Combine(outputPath, "ePro", "WorkOrders", "rxMaps"), export) { }
    }
}
