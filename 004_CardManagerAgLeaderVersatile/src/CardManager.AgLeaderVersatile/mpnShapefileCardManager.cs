/*
 * Write-only card manager exported to MEF as an mpnCardManager. It hands out ShapefileCardWriter
 * instances for writing cards and AgLeaderShapefileExporter instances for exports, and reports
 * that it cannot read resources cards.
 */
using System;
using System.Reflection;
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.Resource.Data;
using System.ComponentModel.Composition;


namespace TorraNor.LandeFen.CardManagers.AgLeaderVersatile
{
    [Export(typeof(mpnCardManager))]
    public class ShapefileCardManager : mpnCardManager
    {
        #region Protected Members

        protected Guid _key;
        protected string _name;

        #endregion Protected Members

        #region Public Members

        public ShapefileCardManager()
        {
            _key = new Guid("{B46597FC-2EBE-4C48-9F6D-7E7A1311E6F3}");
            _name = "AgLeader Shapefile";
        }

        /// <summary>
        /// False here, so this manager offers no reader for resources cards.
        /// </summary>
        public override bool CanReadResourcesCards => false;

        public override Guid Key => _key;

        public override string Name => _name;

        /// <summary>
        /// Reports the version of the assembly containing this code.
        /// </summary>
        public override Version Version => Assembly.GetExecutingAssembly().GetName().Version;

        public override mpnCardWriter GetCardWriter(string baseFolder,
                                           mpnResourceDataSet resources,
                                           mpnProductDataSet productDataSet,
                                           mpnVRAWriterConfiguration configuration)
        {
            return new ShapefileCardWriter(baseFolder, configuration, resources, productDataSet, this);
        }

        public override bool CanWriteCards => true;

        public override string ToString() => _name;

        #endregion Public Members

        #region Private Members

        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion Private Members

        /// <summary>
        /// The version argument is ignored, and the same exporter type is returned every time.
        /// </summary>
        public override ICardExporter CreateCardExporter(string outputPath, Export export, int? version)
        {
            return new AgLeaderShapefileExporter(outputPath, export);
        }

    }
}
