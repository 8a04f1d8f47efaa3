// Stand-in for Deere's licensed ADAPT plugin of the GreenStar 4 4600 display (JohnDeere.CommonDataFramework.Plugins.Protobuf,
// GS4_4600Plugin.AdaptPlugin). The plugin reads the display's JD-Data logs only once a licence key it accepts has been given to
// Initialize; this stand-in accepts none, so it reads nothing: Initialize refuses the key, and every read fails saying so.
using System;
using System.Collections.Generic;
using AgGateway.ADAPT.ApplicationDataModel.ADM;

namespace JohnDeere.CommonDataFramework.Plugins.Protobuf.GS4_4600Plugin
{
    public class AdaptPlugin : IPlugin
    {
        private string _refusedKey;

        public string Name => "GS4_4600Plugin";

        /// <summary>Checks the licence key: every key is refused, so the plugin stays unlicensed.</summary>
        public void Initialize(string args = null)
        {
            _refusedKey = args ?? string.Empty;
        }

        public bool IsDataCardSupported(string path, Properties properties = null)
        {
            throw new UnauthorizedAccessException(RefusalMessage);
        }

        public IList<ApplicationDataModel> Import(string path, Properties properties = null)
        {
            throw new UnauthorizedAccessException(RefusalMessage);
        }

        private string RefusalMessage => _refusedKey == null
            ? "The GS4 4600 plugin is not licensed: Initialize was not called with a licence key"
            : $"The GS4 4600 plugin is not licensed: the licence key '{_refusedKey}' was refused";
    }
}
