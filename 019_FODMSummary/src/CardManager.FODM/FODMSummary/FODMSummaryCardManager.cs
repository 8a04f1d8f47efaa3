/*
 * Exposes the FODM summary format to the card-manager host with a fixed key and display name, and
 * reports this assembly's version. For a given folder it creates a reader and hands it back only
 * when that reader has found FODM data.
 */
using System;
using System.ComponentModel.Composition;
using System.Reflection;
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.Data;
using TorraNor.Utilities.UI;

namespace TorraNor.LandeFen.CardManagers.FODMSummary
{
    /// <summary>
    /// The Export attribute lets a MEF container discover this class as an mpnCardManager.
    /// </summary>
    [Export(typeof(mpnCardManager))]
    public class FODMSmmaryCardManager : mpnFieldOpsCardManager
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected Guid _key;
        protected string _name;

        public FODMSmmaryCardManager()
        {
            _key = new Guid("B256D103-C9E6-4078-9CA7-B035B892406C");
            _name = "FODM Summary Card Manager";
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
        /// A folder without any FODM file yields null instead of an empty reader.
        /// </summary>
        public override mpnFieldOpsCardReader GetFieldOpsCardReader(string baseFolder, mpnCardOptions options = null)
        {
            var reader = new FODMSummaryCardReader(baseFolder, this, options);
            return reader.HasData ? reader : null;
        }

        public override string ToString()
        {
            return _name;
        }
    }
}
