/*
 * Declares the Precision Planting 20/20 harvest card manager, which is exported for discovery as
 * an mpnCardManager. It reports a fixed key and name, and the version of the assembly it runs in.
 * It hands out a HarvestCardReader for a folder only when that reader finds data.
 */
using System;
using System.Reflection;
using System.ComponentModel.Composition;
using System.IO;
using log4net;
using Path = System.IO.Path;
using TorraNor.LandeFen.CardManager;
using TorraNor.Utilities.UI;
using TorraNor.Utilities.IO;
using TorraNor.Utilities.Logging;

namespace TorraNor.LandeFen.CardManagers.PrecisionPlanting
{
    /// <summary>
    /// The MEF Export attribute makes this class discoverable through the mpnCardManager contract.
    /// </summary>
    [Export(typeof(mpnCardManager))]
    public class HarvestCardManager : mpnFieldOpsCardManager
    {
        protected Guid _key;
        protected string _name;
        private static readonly ILog _logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public HarvestCardManager()
        {
            _key = new Guid("C9113AD4-DEF1-43EA-ABE0-5CA8CD237CB2");
            _name = "Precision Planting 20/20 Harvest Card Manager";
        }

        public override Guid Key
        {
            get
            {
                return _key;
            }
        }

        public override string Name
        {
            get
            {
                return _name;
            }
        }

        public override Version Version
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        /// <summary>
        /// Returns null rather than an empty reader when the folder has no readable harvest files,
        /// so a null result means the folder holds no card data for this manager.
        /// </summary>
        public override mpnFieldOpsCardReader GetFieldOpsCardReader(string baseFolder, mpnCardOptions options = null)
        {
            var machineGuidanceReader = new HarvestCardReader(baseFolder, this, options);
            if (machineGuidanceReader.HasData)
            {
                return machineGuidanceReader;
            }
            else
            {
                return null;
            }
        }

        public override string ToString()
        {
            return _name;
        }
    }
}
