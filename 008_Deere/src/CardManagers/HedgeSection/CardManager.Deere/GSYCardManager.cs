/*
 * Exports a card manager with a fixed key and name, reporting the executing assembly's version.
 * GetFieldOpsCardReader creates a GSYCardReader for the folder but returns null when the reader
 * reports no data, so callers must handle a null reader.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.Utilities.UI;
using System;
using System.ComponentModel.Composition;
using System.Reflection;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    [Export(typeof(mpnCardManager))]
    public class GSYCardManager : mpnFieldOpsCardManager
    {
        protected Guid _key;
        protected string _name;
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public GSYCardManager()
        {
            _key = new Guid("7B9481A1-6FBD-4953-8BA1-1D88D015FF71");
            _name = "GSY Card Manager";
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
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        public override mpnFieldOpsCardReader GetFieldOpsCardReader(string baseFolder, mpnCardOptions options = null)
        {
            var reader = new GSYCardReader(baseFolder, this, options);
            return reader.HasData ? reader : null;
        }

        public override string ToString()
        {
            return _name;
        }
    }
}
