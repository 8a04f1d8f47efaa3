/*
 * Exposes the CNH Voyager reader to MEF composition as an mpnCardManager with a fixed key, a
 * display name and the running assembly's version. Its only real work is handing out a
 * CNH1CardReader for a folder, and only when that reader found data there.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using System;
using System.ComponentModel.Composition;
using System.Reflection;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager
{
    [Export(typeof(mpnCardManager))]
    public class CNH1CardManager : mpnFieldOpsCardManager
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected Guid _key;
        protected String _name;

        public CNH1CardManager()
        {
            _key = new Guid("8F81E0C1-3574-4458-8C7B-01233C8A57A1");
            _name = "CNH Voyager Card Manager";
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
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        /// <summary>
        /// Overridden method returns an instance of the Card Reader Type
        /// </summary>
        public override mpnFieldOpsCardReader GetFieldOpsCardReader(String baseFolder, mpnCardOptions options = null)
        {
            mpnFieldOpsCardReader reader = new CNH1CardReader(baseFolder, this, options);

            // A reader that found no CNH files gives null, so a null return means this folder
            // holds nothing this manager can read.
            return reader.HasData ? reader : null;
        }

        public override string ToString()
        {
            return _name;
        }
    }
}
