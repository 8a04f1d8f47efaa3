/*
 * Registers the Deere GS4 4600 card manager with MEF and supplies the reader, the writer and the
 * ADAPT plugin for that display. Each reader and writer gets a plugin from GetPlugin, which
 * initializes the plugin before returning it.
 */
using System;
using System.ComponentModel.Composition;
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using TorraNor.LandeFen.CardManager;
using TorraNor.Resource.Data;
using TorraNor.Utilities;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    [Export(typeof(mpnCardManager))]
    public class GS4CardManager : ADAPTCardManager
    {
        #region Constructor

        public GS4CardManager() : base(new Guid("8D3BE8AC-AB8F-4F4C-9A08-B51EA9337864"), "Deere GS4 4600", "GS4_4600Plugin")
        {

        }

        #endregion

        #region Base Abstract Class Implementations

        /// <summary>
        /// Returns null rather than an empty reader when the constructor found no JD-Data folder
        /// under baseFolder, so a null result means there is no GS4 data here.
        /// </summary>
        public override mpnFieldOpsCardReader GetFieldOpsCardReader(string baseFolder, mpnCardOptions options = null)
        {
            var result = new GS4CardReader(baseFolder, this, GetPlugin(), new GS4ResourceFactory(), options);
            if (result.HasData)
            {
                return result;
            }
            return null;
        }

        public override bool CanWriteCards { get { return true; } }
        public override mpnCardWriter GetCardWriter(string baseFolder, mpnResourceDataSet resources, mpnProductDataSet productDataSet, mpnVRAWriterConfiguration configuration)
        {
            return new GS4CardWriter(GetPlugin(), baseFolder, configuration, resources, productDataSet, this);
        }

        /// <summary>
        /// A new plugin is built on each call, so callers never share one instance.
        /// </summary>
        public override IPlugin GetPlugin()
        {
            var plugin = new JohnDeere.CommonDataFramework.Plugins.Protobuf.GS4_4600Plugin.AdaptPlugin();
            InitializePlugin(plugin);
            return plugin;
        }

        public override void InitializePlugin(IPlugin plugin)
        {
            plugin.Initialize("PLUGIN_LICENSE_KEY");
        }

        #endregion
    }
}
