/*
 * Exposes a field-operations card manager whose key and name are fixed at construction and whose
 * version is read from the executing assembly. It hands out a reader for a base folder only when
 * that reader reports data, and returns null otherwise.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using System;
using System.Reflection;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    public partial class FieldOperationsCardManager: mpnFieldOpsCardManager
    {
        static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected Guid _key;
        protected string _name;

        public FieldOperationsCardManager(Guid key, string name)
        {
            _key = key;
            _name = name;
        }

        public override Guid Key => _key;
        public override string Name => _name;
        /// <summary>
        /// Reports the version of the assembly that contains the running code.
        /// </summary>
        public override Version Version => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

        public override mpnFieldOpsCardReader GetFieldOpsCardReader(string baseFolder, mpnCardOptions options = null)
        {
            FieldOperationsCardReader reader = CreateCardCore(baseFolder, options);

            // Callers receive null for a folder without data, so they must check the result before
            // using it.
            if (reader.HasData)
                return reader;

            return null;
        }

        /// <summary>
        /// Returns the display name given to the constructor.
        /// </summary>
        public override string ToString()
        {
            return _name;
        }
    }
}
