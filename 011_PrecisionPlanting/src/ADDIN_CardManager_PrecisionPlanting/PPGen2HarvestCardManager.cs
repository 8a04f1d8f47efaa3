/*
 * Registers a card manager for Precision Planting 20/20 Gen 1-2 harvest cards with MEF, giving it
 * a fixed key, a display name and the assembly version. For a card folder it returns a
 * PPGen2HarvestCardReader only when that reader reports data.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using System;
using System.ComponentModel.Composition;
using System.Reflection;

namespace TorraNor.LandeFen.CardManagers.PrecisionPlanting
{
    [Export(typeof(mpnCardManager))]
    public class PPGen2HarvestCardManager : mpnFieldOpsCardManager
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected Guid _key;
        protected string _name;

        public PPGen2HarvestCardManager()
        {
            _key = new Guid("{C9113AD4-DEF1-43EA-ABE0-5CA8CD237CB2}"); //must remain constant from version to version
            _name = "Precision Planting 20/20 (Gen 1-2) Harvest Card Manager";
        }

        public override Guid Key
        {
            get { return _key; }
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
            // Read from the executing assembly each time it is requested.
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        /// <summary>
        /// Returns null instead of the reader when HasData is false, so an empty or unrelated
        /// folder yields no reader.
        /// </summary>
        public override mpnFieldOpsCardReader GetFieldOpsCardReader(string baseFolder, mpnCardOptions options = null)
        {
            //initialize internal properties

            mpnFieldOpsCardReader cardReader = new PPGen2HarvestCardReader(baseFolder, this, options);

            //return the result

            if (cardReader.HasData)
            {
                return cardReader;
            }
            else
            {
                return null;
            }
        }

        //public methods

        public override string ToString()
        {
            return _name;
        }

    }
}
