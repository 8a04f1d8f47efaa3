/*
 * Registers, via MEF export, a card manager that builds readers backed by the ADAPT ADM plugin. A
 * reader is returned only when its constructor found importable data, and each plugin comes newly
 * created and initialized through the base class.
 */
using System;
using TorraNor.LandeFen.CardManager;
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.ADMPlugin;
using System.ComponentModel.Composition;

namespace TorraNor.LandeFen.CardManagers.AdaptADM
{
    [Export(typeof(mpnCardManager))]
    public class AdaptADMCardManager : ADAPTCardManager
    {
        public AdaptADMCardManager() : base(
            new Guid("879ad156-4374-457b-b8dc-c03ee27e5451"), 
            "ADAPT ADM Card Manager",
            "ADMPlugin")
        { }

        public override mpnFieldOpsCardReader GetFieldOpsCardReader(string baseFolder, mpnCardOptions options = null)
        {
            // Each call creates its own plugin through GetPlugin, so readers don't share a plugin
            // instance.
            AdaptADMCardReader reader = new AdaptADMCardReader(baseFolder, this, this.GetPlugin(), new AdaptADMResourceFactory(), options);
            if (reader.HasData)
                return reader;
            return null;
        }

        public override IPlugin GetPlugin()
        {
            IPlugin plugin = new Plugin();
            this.InitializePlugin(plugin);
            return plugin;
        }
    }
}
