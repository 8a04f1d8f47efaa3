/*
 * Supplies the shared identity and reader factories for the CNHVoyager2 card managers. A subclass
 * passes its key and display name to the constructor, and these two values back Key, Name and
 * ToString. GetFieldOpsCardReader builds a reader through CreateCardCore and hands it out only
 * when that reader reports data, otherwise returning null. GetResourcesCardReader returns a new
 * reader on every call, matching CanReadResourcesCards being true.
 */
using System;
using System.ComponentModel.Composition;
using System.Reflection;
using log4net;
using TorraNor.LandeFen.CardManager;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
    public abstract partial class BaseCardManager : mpnFieldOpsCardManager
    {

        protected Guid _key;

        protected string _name;

        protected BaseCardManager(Guid key, string name)
        {
            _key = key;
            _name = name;
        }

        public override bool CanReadResourcesCards => true;

        public override Guid Key => _key;

        public override string Name => _name;

        /// <summary>
        /// Read from the assembly that contains this code, so every subclass compiled into it
        /// reports the same version.
        /// </summary>
        public override Version Version => Assembly.GetExecutingAssembly().GetName().Version;

        public override mpnFieldOpsCardReader GetFieldOpsCardReader(string baseFolder, mpnCardOptions options = null)
        {
            _logger.Debug("GetFieldOpsCardReader: baseFolder = '" + baseFolder + "'");
            

            mpnFieldOpsCardReader reader = CreateCardCore(baseFolder, options);

            // Callers get null rather than an empty reader when the folder yields no data, so they
            // must check the result before using it.
            if (reader.HasData)
            {
                _logger.Debug(string.Format("{0}.{1}: {2}.HasData is true for baseFolder '{3}'; returning {4}",
                    GetType(), nameof(GetFieldOpsCardReader), nameof(reader), baseFolder, reader.GetType()));
                return reader;
            }

            _logger.Debug(string.Format("{0}.{1}: {2}.HasData is false for baseFolder '{3}'; returning null",
                GetType(), nameof(GetFieldOpsCardReader), nameof(reader), baseFolder));
            return null;
        }

        public override mpnResourcesCardReader GetResourcesCardReader(string baseFolder, mpnCardOptions options = null)
        {
            return new ResourcesCardReader(baseFolder, this, options);
        }

        public override string ToString()
        {
            return _name;
        }

        /// <summary>
        /// The logger name is the fixed prefix plus the declaring type's name,
        /// "CNHVoyager2.BaseCardManager", whichever subclass is running.
        /// </summary>
        private static readonly ILog _logger =
            LogManager.GetLogger("CNHVoyager2." + MethodBase.GetCurrentMethod().DeclaringType.Name);
    }
}
