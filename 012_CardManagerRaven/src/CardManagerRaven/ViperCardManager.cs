/*
 * Registers the Raven Viper Pro - 4 card manager for composition through its Export attribute,
 * under the mpnCardManager contract. It has a fixed GUID key and display name. It reports that it
 * can write cards but cannot read resource cards, and it creates ViperWriter and ViperExporter
 * instances for the host.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.Resource.Data;
using System;
using System.ComponentModel.Composition;
using System.Reflection;

namespace TorraNor.LandeFen.CardManagers.Raven
{
    [Export(typeof(mpnCardManager))]
    public class ViperCardManager : mpnCardManager
    {
        protected Guid _key;
        protected string _name;

        public ViperCardManager()
            : base()
        {
            _key = new Guid("EC0935DC-36D7-4495-9D2D-AB8E2B2D9770");
            _name = "Raven Viper Pro - 4";
        }

        public override Boolean CanReadResourcesCards { get { return false; } }
        public override Guid Key { get { return _key; } }
        public override string Name { get { return _name; } }

        #region mpnCardManager Members
        #region version
        /// <summary>
        /// The version is that of the assembly containing this code.
        /// </summary>
        public override Version Version { get { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version; } }
        #endregion version
        #region GetCardWriter
        public override mpnCardWriter GetCardWriter(string baseFolder, mpnResourceDataSet resources, mpnProductDataSet productDataSet, mpnVRAWriterConfiguration configuration)
        {
            // The manager passes itself so the writer can refer back to it.
            return new ViperWriter(baseFolder, configuration, resources, productDataSet, this);
        }
        #endregion GetCardWriter
        #region CreateCardExporter
        /// <summary>
        /// The version argument is ignored, so every export goes through the same ViperExporter.
        /// </summary>
        public override ICardExporter CreateCardExporter(string outputPath, Export export, int? version)
        {
            return new ViperExporter(outputPath, export);
        }
        #endregion CreateCardExporter
        public override Boolean CanWriteCards { get { return true; } }

        #endregion mpnCardManager Members
        #region ToString
        public override string ToString() { return _name; }
        #endregion ToString
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
