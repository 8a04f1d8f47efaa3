/*
 * Card manager for Deere shapefile prescription cards, exported through MEF as an mpnCardManager
 * so a composition container can discover it. It can write cards but not read resource cards.
 * Writing goes through ShapefileCardWriter, and exporting goes through DeereShapefileExporter,
 * which places output in an "Rx" subfolder. Key and Name are fixed in the constructor, and Version
 * comes from the assembly that contains this class.
 */
using System;
using System.ComponentModel.Composition;
using TorraNor.LandeFen.CardManagers;
using log4net;
using System.Reflection;
using TorraNor.LandeFen.CardManager;
using TorraNor.FieldOps;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.Utilities.IO;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    [Export(typeof(mpnCardManager))]
    public class ShapefileCardManager : mpnCardManager
    {
        #region Protected Fields

        /// <summary>
        /// Fixed identity values set in the constructor; Key, Name and ToString return them.
        /// </summary>
        protected Guid _key;
        protected string _name;
        private static readonly log4net.ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion Protected Fields

        #region Public Constructors

        public ShapefileCardManager() : base()
        {
            _key = new Guid("586061E8-6A83-466A-91A3-A1DC33C11B45");
            _name = "Deere Shapefile";
        }

        #endregion Public Constructors

        #region Public Properties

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

        /// <summary>
        /// Reports the version of the assembly that contains this manager.
        /// </summary>
        public override Version Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// The resource and product data sets and the writer configuration are passed on to the
        /// writer, with this manager as its owner.
        /// </summary>
        public override mpnCardWriter GetCardWriter(string baseFolder, TorraNor.Resource.Data.mpnResourceDataSet resources, TorraNor.Resource.Data.mpnProductDataSet productDataSet, mpnVRAWriterConfiguration configuration)
        {
            return new ShapefileCardWriter(baseFolder, configuration, resources, productDataSet, this);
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
        /// The version argument is ignored; every export uses the same Deere shapefile exporter.
        /// </summary>
        public override ICardExporter CreateCardExporter(string outputPath, Export export, int? version)
        {
            return new DeereShapefileExporter(outputPath, export);
        }

        #endregion Public Methods
    }
}
