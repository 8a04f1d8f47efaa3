/*
 * Plugs into the card-manager framework as an exported card manager with a fixed key and name, and
 * reports the running assembly's version. It creates a LoupCardReader for a base folder and hands
 * it out only when that reader finds data.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using System;
using System.ComponentModel.Composition;
using System.Reflection;

namespace TorraNor.LandeFen.CardManagers.Loup
{
    /// <summary>
    /// Exported under the base mpnCardManager type, so MEF composition picks it up through that
    /// contract.
    /// </summary>
    [Export(typeof(mpnCardManager))]
    public class LoupCardManager : mpnFieldOpsCardManager
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected Guid _key;
        protected string _name;

        public LoupCardManager()
        {
            _key = new Guid("5345D509-D63E-4EED-82CC-E75F65BFA162");
            _name = "RDSLoup Card Manager";
        }

        public override Guid Key => _key;

        public override string Name => _name;

        public override Version Version => Assembly.GetExecutingAssembly().GetName().Version;

        public override mpnFieldOpsCardReader GetFieldOpsCardReader(string baseFolder, mpnCardOptions options = null)
        {
            mpnFieldOpsCardReader reader = new LoupCardReader(baseFolder, this, options);

            // A reader with no data is discarded and null is returned.
            if (reader.HasData)
                return reader;

            return null;
        }

        public override string ToString()
        {
            return _name;
        }
    }
}
