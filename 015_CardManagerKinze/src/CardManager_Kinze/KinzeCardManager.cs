/*
 * Registers a card manager with MEF through the Export attribute and hands out the writer and the
 * exporter used for this card format. Its key is a fixed GUID, so the manager is identified the
 * same way on every run.
 */
using System;
using System.ComponentModel.Composition;
using System.Reflection;
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.Resource.Data;

namespace TorraNor.LandeFen.CardManagers.Kinze
{
    
    [Export(typeof(mpnCardManager))]
    public class KinzeCardManager : mpnCardManager
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        protected Guid _key;
        protected string _name;

        public KinzeCardManager()
        {
            _key = Guid.Parse("63AB6A9E-3626-4857-A7C9-F68E2BF49E0B");
            _name = "Kinze Blue Vantage";
        }

        public override Guid Key
        {
            get { return _key;}
        }

        public override string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// Read on each access from the executing assembly, which is the one that contains this
        /// class.
        /// </summary>
        public override Version Version
        {
            get
            {
                var assembly = Assembly.GetExecutingAssembly();
                return assembly.GetName().Version;
            }
        }

        /// <summary>
        /// The writer receives this manager and reads it back for ManagerKey and ManagerName in its
        /// capabilities.
        /// </summary>
        public override mpnCardWriter GetCardWriter(string baseFolder, mpnResourceDataSet resources, mpnProductDataSet productDataSet, mpnVRAWriterConfiguration configuration)
        {
            return new KinzeCardWriter(baseFolder, configuration, resources, productDataSet, this);
        }

        public override bool CanWriteCards
        {
            get { return true; }
        }

        public override string ToString()
        {
            return _name;
        }

        /// <summary>
        /// The version argument is ignored; every call returns a new exporter for the given path
        /// and export.
        /// </summary>
        public override ICardExporter CreateCardExporter(string outputPath, Export export, int? version)
        {
            return new KinzeCardExporter(outputPath, export);
        }
    }
}
