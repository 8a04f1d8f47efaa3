/*
 * Declares an mpnCardManager export for MEF covering field operations cards, with a fixed key and
 * name and a version taken from the executing assembly. GetFieldOpsCardReader builds a
 * YLDApplicationCardReader over the given folder and returns it only when the reader reports data.
 * Callers get null for folders with nothing to read.
 */
using System;
using System.ComponentModel.Composition;
using System.Reflection;

using log4net;
using TorraNor.LandeFen.CardManager;

namespace TorraNor.LandeFen.CardManagers.AgLeader
{
    [Export(typeof(mpnCardManager))]
    public class YLDApplicationCardManager : mpnFieldOpsCardManager
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected Guid _key;
        protected string _name;

        public YLDApplicationCardManager()
        {
            // Key returns this fixed value, so every instance reports the same identity.
            _key = new Guid("73FC4BFD-3670-45D6-BF8A-400637D5722E");
            _name = "AgLeader YLD Application Devices";
        }

        public override Guid Key
        {
            get { return _key; }
        }

        public override string Name
        {
            get { return _name; }
        }

        public override Version Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        public override mpnFieldOpsCardReader GetFieldOpsCardReader(string baseFolder, mpnCardOptions options = null)
        {
            mpnFieldOpsCardReader cardReader = new YLDApplicationCardReader(baseFolder, this, options);
            // Options, which may be null, go to the reader unchanged. A reader with no data is
            // discarded rather than returned.
            if (cardReader.HasData)
                return cardReader;

            return null;
        }

        public override string ToString()
        {
            return _name;
        }
    }
}
