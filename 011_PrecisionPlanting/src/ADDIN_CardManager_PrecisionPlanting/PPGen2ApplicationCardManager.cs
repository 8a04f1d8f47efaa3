/*
 * Registers a card manager for Precision Planting 20/20 Gen 1-2 planting cards with MEF, supplying
 * a fixed key, a display name and the assembly version. For a card folder it hands out a
 * PPGen2AppliedCardReader, but only when that reader found data there.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using System;
using System.ComponentModel.Composition;
using System.Reflection;

namespace TorraNor.LandeFen.CardManagers.PrecisionPlanting
{
    [Export(typeof(mpnCardManager))]
    public class PPGen2ApplicationCardManager : mpnFieldOpsCardManager
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected Guid _key;
        protected string _name;

        public PPGen2ApplicationCardManager()
        {
            _key = new Guid("{7429609B-B335-4666-811F-DA7B0C74AB65}"); //must remain constant from version to version
            _name = "Precision Planting 20/20 (Gen 1-2) Planting Card Manager";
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
            // Read from the executing assembly on each call, so it follows the add-in build.
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        /// <summary>
        /// The reader's constructor does the folder detection; when it reports no data, null is
        /// returned instead of the reader.
        /// </summary>
        public override mpnFieldOpsCardReader GetFieldOpsCardReader(string baseFolder, mpnCardOptions options = null)
        {
            //initialize internal properties

            mpnFieldOpsCardReader cardReader = new PPGen2AppliedCardReader(baseFolder, this, options);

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
