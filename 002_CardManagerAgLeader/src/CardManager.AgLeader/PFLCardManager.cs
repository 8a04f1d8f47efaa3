/*
 * Exposes the AgLeader PFL card manager to MEF composition under the mpnCardManager contract. It
 * identifies itself by a fixed key and display name and reports the executing assembly's version.
 * For a folder it builds a PFLCardReader and hands it back only when that reader found data.
 */
using System;
using System.ComponentModel.Composition;
using System.Reflection;
using TorraNor.LandeFen.CardManager;

namespace TorraNor.LandeFen.CardManagers.AgLeader
{
    /// <summary>
    /// Exported under the base mpnCardManager contract, so importers of that contract can discover
    /// this manager without referencing the type.
    /// </summary>
    [Export(typeof(mpnCardManager))]
    public class PFLCardManager : mpnFieldOpsCardManager
    {
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        protected Guid _key;
        protected string _name;

        public PFLCardManager()
        {
            _key = new Guid("F9FE9F18-A582-4DD3-99FA-05453C6719CF");
            _name = "AgLeader PFL";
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
            // Read from the assembly that contains this code, so the value changes whenever the
            // assembly version changes.
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        public override mpnFieldOpsCardReader GetFieldOpsCardReader(string baseFolder, mpnCardOptions options = null)
        {
            var retVal = new PFLCardReader(baseFolder, this, options);
            // Returns null when the folder holds no usable data, so callers can try other
            // managers.
            if (retVal.HasData)
            {
                return retVal;
            }
            return null;
        }
        public override string ToString()
        {
            return _name;
        }
    }
}
