/*
 * Plugin entry point for AgLeader Advanced ASCII data. It is exported for MEF composition as an
 * mpnCardManager, identified by a fixed key and display name, and versioned by its own assembly.
 * GetFieldOpsCardReader builds a CardReader for a folder and hands it out only when that reader
 * found at least one matching file.
 */
using System;
using System.Reflection;
using System.ComponentModel.Composition;
using TorraNor.LandeFen.CardManager;
using log4net;

namespace TorraNor.LandeFen.CardManagers.AgLeaderAscii
{
    /// <summary>
    /// The MEF Export attribute lets a composition container discover this class through the
    /// mpnCardManager contract.
    /// </summary>
    [Export(typeof(mpnCardManager))]
    public class CardManager : mpnFieldOpsCardManager
    {
        #region Private Declarations
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// A fixed identity. CardReader.Archive uses it through CardManager.Key to find files that
        /// were archived before.
        /// </summary>
        private readonly Guid _key = new Guid("7CA5AC82-3252-4907-B103-536C293A6AB4");
        private readonly string _name = "AgLeader Advanced ASCII";
        #endregion Private Declarations

        #region Constructors

        public CardManager()
        {
        }

        #endregion Constructors

        #region Public Properties
        public override Guid Key
        {
            get { return _key; }
        }
        public override string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// Reports the version of the assembly this class is compiled into.
        /// </summary>
        public override Version Version
        {
            get
            {
                return Assembly.GetExecutingAssembly()
                .GetName().Version;
            }
        }
        #endregion Public Properties

        #region Public Methods
        public override string ToString()
        {
            return _name;
        }

        public override mpnFieldOpsCardReader GetFieldOpsCardReader(string baseFolder, mpnCardOptions options = null)
        {
            mpnFieldOpsCardReader cardReader = new CardReader(baseFolder, this, options);

            // Returns null when the folder has no readable AgLeader ASCII file, so callers can
            // skip this manager.
            return cardReader.HasData ? cardReader : null;
        }

        #endregion Public Methods

    }
}
