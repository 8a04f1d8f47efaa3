/*
 * Plugs a CNH ISO card format into the card-manager framework as a write-only manager. It is
 * exported under the mpnCardManager contract, so a MEF composition container can find it alongside
 * other managers. Its fixed key and name identify it, and ToString shows the name. GetCardWriter
 * passes the manager itself into a new ISOWriter. CreateCardExporter builds a CNHISOCardExporter
 * for the given path and export.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.LandeFen.CardManager.ISO;
using TorraNor.Resource.Data;
using System;
using System.ComponentModel.Composition;
using System.Reflection;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
    [Export(typeof(mpnCardManager))]
    public class ISOCardManager : mpnCardManager
    {
        protected Guid _key;
        protected string _name;
        private static readonly ILog _logger = LogManager.GetLogger(
            MethodBase.GetCurrentMethod().DeclaringType);

        public ISOCardManager()
        {
            // Key and ToString read these protected fields, so a derived class may overwrite them
            // after this constructor runs.
            _key = new Guid("77593B55-FD74-4719-B393-0224190DA459");
            _name = "CNH ISO";
        }

        public override bool CanReadResourcesCards
        {
            get
            {
                // Reading is never offered; only CanWriteCards is true.
                return false;
            }
        }

        public override Guid Key
        {
            get
            {
                return _key;
            }
        }

        public override string Name
        {
            get
            {
                return _name;
            }
        }

        public override Version Version
        {
            get
            {
                // Read from the assembly holding this code on every get, so it changes only when
                // that assembly is rebuilt with a new version.
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        public override mpnCardWriter GetCardWriter(string baseFolder, mpnResourceDataSet resources, mpnProductDataSet productDataSet, mpnVRAWriterConfiguration configuration)
        {
            // The arguments are reordered for ISOWriter's signature, and the manager passes itself
            // as the last one.
            return new ISOWriter(baseFolder, configuration, resources, productDataSet, this);
        }

        public override bool CanWriteCards
        {
            get
            {
                return true;
            }
        }

        public override string ToString()
        {
            return _name;
        }

        public override ICardExporter CreateCardExporter(string outputPath, Export export, int? version)
        {
            // The version argument is ignored; every call yields the same exporter type.
            return new CNHISOCardExporter(outputPath, export);
        }
    }
}
