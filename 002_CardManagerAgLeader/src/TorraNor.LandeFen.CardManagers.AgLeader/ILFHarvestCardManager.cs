/*
 * Registers through MEF as the AgLeader Insight Harvest card manager, identified by a fixed GUID
 * and display name, with the executing assembly's version. For a given folder, it returns an
 * ILFHarvestCardReader only when that reader reports data; otherwise it returns null.
 */
using System;
using TorraNor.LandeFen.CardManager;
using TorraNor.Resource.Data;
using TorraNor.Resource.Interfaces;
using log4net;
using System.Reflection;
using System.ComponentModel.Composition;
using TorraNor.Utilities.Xml;

namespace TorraNor.LandeFen.CardManagers.AgLeader
{
    [Export(typeof(mpnCardManager))]
    public class ILFHarvestCardManager : mpnFieldOpsCardManager
    {
		#region class variables

        private static readonly ILog _logger = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        protected Guid _key;
        protected string _name;

		#endregion class variables

		#region Constructors

        public ILFHarvestCardManager()
        {
            // Because the key is fixed, this manager reports the same GUID on every run.
            _key = new Guid("05F6D723-AC20-40C5-AA63-3076A59C9CF6");
            _name = "AgLeader Insight Harvest";
        }

		#endregion Constructors

        #region Properties

        public override Guid Key => _key;

        public override string Name => _name;

        /// <summary>
        /// Read from the assembly that contains this class.
        /// </summary>
        public override Version Version => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

        #endregion Properties

        #region Public Methods

        public override mpnFieldOpsCardReader GetFieldOpsCardReader(string baseFolder, mpnCardOptions options = null)
        {
            mpnFieldOpsCardReader cardReader = new ILFHarvestCardReader(baseFolder, this, options);

            // Callers get null rather than an empty reader when the folder holds no data this
            // reader recognizes.
            if (!cardReader.HasData)
            {
                return null;
            }

            return cardReader;
        }

        public override string ToString()
        {
            return _name;
        }

        #endregion Public Methods
    }
}
