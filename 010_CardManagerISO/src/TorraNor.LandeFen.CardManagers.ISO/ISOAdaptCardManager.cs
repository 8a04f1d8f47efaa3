/*
 * Plugs an ISOXML card manager into MEF composition as an mpnCardManager, supplying a card writer
 * and a field-ops reader built on the ISO v4 plugin. Each call to GetPlugin creates a fresh Plugin
 * instance for the reader, and InitializePlugin does nothing with the plugin it is passed.
 */
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.ISOv4Plugin;
using TorraNor.LandeFen.CardManager;
using TorraNor.Resource.Data;
using System;
using System.ComponentModel.Composition;

namespace TorraNor.LandeFen.CardManagers.ISO
{
    [Export(typeof(mpnCardManager))]
    public class ISOAdaptCardManager : ADAPTCardManager
    {
        public ISOAdaptCardManager() : 
            base(new Guid("18700E8D-B33A-4236-946F-75FDC2005A16"), 
                "ISOXML Card Manager", "ISO v4 Plugin")
        {

        }

        public override bool CanWriteCards { get { return true; } }

        public override mpnCardWriter GetCardWriter(string baseFolder, mpnResourceDataSet resources, mpnProductDataSet productDataSet,
            mpnVRAWriterConfiguration configuration)
        {
            return new CardWriter(baseFolder, configuration, resources, productDataSet, this);
        }

        public override mpnFieldOpsCardReader GetFieldOpsCardReader(string baseFolder, mpnCardOptions options = null)
        {
            var reader = new ISOCardReader(baseFolder, this, GetPlugin(), new ISOResourceFactory(), options);
            // Returns null rather than an empty reader when the folder yields no data, so callers
            // must check for null.
            return reader.HasData ? reader : null;
        }

        public override void InitializePlugin(IPlugin plugin)
        {
        }

        public override IPlugin GetPlugin()
        {
            return new Plugin();
        }
    }
}
