/*
 * Exports through MEF a write-only card manager with a fixed key and the name "CNH Shapefile". It
 * reports that it cannot read resource cards and can write cards. Writing goes to ShapefileWriter
 * and exporting to CNHShapefileExporter. Its Version is the version of the assembly this code is
 * in.
 */
using System;
using System.ComponentModel.Composition;
using System.Reflection;
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.Resource.Data;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
    [Export(typeof (mpnCardManager))]
    public class ShapefileCardManager : mpnCardManager
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set once in the constructor and returned unchanged by Key, Name and ToString.
        /// </summary>
        protected Guid _key;
        protected string _name;

        public ShapefileCardManager()
        {
            _key = new Guid("C533B28F-D7AC-4D67-AEB5-506BF7702B42");
            _name = "CNH Shapefile";
        }

        public override bool CanReadResourcesCards
        {
            get { return false; }
        }


        public override Guid Key
        {
            get { return _key; }
        }

        public override string Name
        {
            get { return _name; }
        }

        public override Version Version
        {
            get
            {
                // Read on each access from the assembly holding this code, not from any caller's
                // assembly.
                Assembly asm = Assembly.GetExecutingAssembly();
                return asm.GetName().Version;
            }
        }

        public override mpnCardWriter GetCardWriter(string baseFolder, mpnResourceDataSet resources,
                                                    mpnProductDataSet productDataSet,
                                                    mpnVRAWriterConfiguration configuration)
        {
            // Each writer receives this manager, and its capabilities read Key and Name from it.
            return new ShapefileWriter(baseFolder, configuration, resources, productDataSet, this);
        }

        public override bool CanWriteCards
        {
            get { return true; }
        }

        public override string ToString()
        {
            return _name;
        }

        public override ICardExporter CreateCardExporter(string outputPath, Export export, int? version)
        {
            // The version argument is ignored.
            return new CNHShapefileExporter(outputPath, export);
        }
    }
}
