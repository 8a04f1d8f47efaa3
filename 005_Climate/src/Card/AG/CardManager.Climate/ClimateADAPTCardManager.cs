/*
 * Registers a card manager for discovery through a MEF export and connects it to its reader,
 * writer, exporter and import plugin. A reader is returned only when its folder scan finds data.
 * Every call to GetPlugin builds and initializes a new plugin instance.
 */
using System;
using System.ComponentModel.Composition;

using AgGateway.ADAPT.ApplicationDataModel;
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.ApplicationDataModel.Common;
using AgGateway.ADAPT.ApplicationDataModel.Equipment;
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;

using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.Resource.Data;

namespace TorraNor.LandeFen.CardManagers.Climate
{
    [Export(typeof(mpnCardManager))]
    public class ClimateADAPTCardManager : ADAPTCardManager
    {
        #region Constructor

        public ClimateADAPTCardManager() : base(new Guid("34155A7D-5B44-4D9E-999C-61A0744E1EDD"), "Climate Card Manager", "ClimateADAPT")
        {

        }

        #endregion

        #region Overrides of mpnBaseCardManager

        public override bool CanWriteCards
        {
            get { return true; }
        }

        /// <summary>
        /// Writing always goes through the shapefile writer, which receives this manager along with
        /// the folder, configuration and data sets.
        /// </summary>
        public override mpnCardWriter GetCardWriter(string baseFolder, mpnResourceDataSet resources, mpnProductDataSet productDataSet, mpnVRAWriterConfiguration configuration)
        {
            return new ShapefileCardWriter(baseFolder, configuration, resources, productDataSet, this);
        }

        /// <summary>
        /// Returns null when the folder yields no items, so callers must check for null before
        /// reading.
        /// </summary>
        public override mpnFieldOpsCardReader GetFieldOpsCardReader(string baseFolder, mpnCardOptions options = null)
        {
            mpnFieldOpsCardReader fieldOpsCardReader = new CardReader(baseFolder,
                this,
                GetPlugin(),
                new ResourceFactory(),
                options);

            return fieldOpsCardReader.HasData ? fieldOpsCardReader : null;
        }

        public override ICardExporter CreateCardExporter(string outputPath, Export export, int? version)
        {
            return new ClimateShapefileExporter(outputPath, export);
        }

        /// <summary>
        /// Each call creates and initializes a separate instance, so nothing is shared between
        /// calls.
        /// </summary>
        public override IPlugin GetPlugin()
        {
            var plugin = new ClimateADAPT.ClimateADAPTPlugin();

            InitializePlugin(plugin);

            return plugin;
        }

        #endregion
    }
}
