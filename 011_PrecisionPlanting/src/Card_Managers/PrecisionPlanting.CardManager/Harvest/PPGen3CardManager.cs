/*
 * Registers the third-generation card type with composition, ties it to a fixed GUID, display
 * names and an ADAPT plugin instance, and hands out the matching shapefile writer, exporter and
 * reader.
 */
using System;
using System.ComponentModel.Composition;
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.LandeFen.CardManagers.PrecisionPlanting.Writer;
using TorraNor.LandeFen.Data;
using TorraNor.Resource.Data;
using TorraNor.Utilities.UI;
using TorraNor.Utilities.Logging;
using TorraNor.Utilities;
using PrecisionPlanting.ADAPT._2020;

namespace TorraNor.LandeFen.CardManagers.PrecisionPlanting
{
    /// <summary>
    /// The Export attribute lets MEF composition discover this class as an mpnCardManager.
    /// </summary>
    [Export(typeof(mpnCardManager))]
    public class PPGen3CardManager : ADAPTCardManager
    {
        public PPGen3CardManager() : base(new Guid("94E034F1-64CF-492E-AD44-66827A410380"), "Precision Planting 20|20 Card Manager", "Precision Planting 2020 Plugin", new global::PrecisionPlanting.ADAPT._2020.Plugin()) {}

        public override bool CanWriteCards => true;

        public override TorraNor.LandeFen.CardManager.mpnCardWriter GetCardWriter(string baseFolder, 
                                                                                    mpnResourceDataSet resources, 
                                                                                    mpnProductDataSet productDataSet,
                                                                                    TorraNor.LandeFen.CardManager.mpnVRAWriterConfiguration configuration)
        {
            return new Writer.ShapefileCardWriter(baseFolder, configuration, resources, productDataSet, this);
        }

        public override ICardExporter CreateCardExporter(string outputPath, Export export, int? version)
        {
            return new PPShapefileExporter(outputPath, export);
        }

        public override mpnFieldOpsCardReader GetFieldOpsCardReader(string baseFolder, mpnCardOptions options = null)
        {
            // The reader probes the folder in its constructor; a folder without data returns null
            // rather than an empty reader.
            mpnFieldOpsCardReader reader = new PPGen3CardReader(baseFolder, this, GetPlugin(), new ResourceFactory(), options);
            return reader.HasData ? reader : null;
        }

        /// <summary>
        /// Does nothing; no state is kept from the plugin it receives.
        /// </summary>
        public override void InitializePlugin(IPlugin plugin) {   }

        public override IPlugin GetPlugin()
        {
            // Each call makes a new plugin, separate from the one passed to the base constructor,
            // so every reader gets its own.
            return new global::PrecisionPlanting.ADAPT._2020.Plugin();
        }
    }
}
