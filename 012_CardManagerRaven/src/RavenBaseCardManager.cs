/*
 * Abstract base for Raven card managers. It stores the GUID key and name given by the subclass and
 * reports the version of the assembly containing this code.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using System;
using System.Reflection;

namespace TorraNor.LandeFen.CardManagers.Raven
{
    public abstract partial class RavenBaseCardManager : mpnFieldOpsCardManager
    {
        protected Guid _key;
        protected string _name;

        public RavenBaseCardManager(Guid key, string name)
        {
            _key = key;
            _name = name;
        }

        #region mpnCardManager Members

        #region version
        public override Guid Key { get { return _key; } }
        public override string Name { get { return _name; } }
        public override Version Version { get { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version; } }
        #endregion version

        #region GetCardReader
        /// <summary>
        /// Returns the reader from CreateCardCore only when it has data. Otherwise it returns null,
        /// so callers must check the result before using it.
        /// </summary>
        public override mpnFieldOpsCardReader GetFieldOpsCardReader(string baseFolder, mpnCardOptions options = null)
        {
            var reader = CreateCardCore(baseFolder, options);
            if (reader.HasData)
                return reader;

            return null;
        }
        #endregion

        #endregion

        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    }
}
