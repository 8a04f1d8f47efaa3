/*
 * Card manager for JDP cards, exported through MEF as an mpnCardManager so it can be found
 * alongside the other managers. Its key and display name are fixed in the constructor, and its
 * version is that of the executing assembly. It hands out a JDPCardReader for a folder only when
 * that reader reports data.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.FieldOps;
using System;
using System.ComponentModel.Composition;
using System.Reflection;
using System.Windows.Input;

namespace TorraNor.LandeFen.CardManagers.Raven
{
    [Export(typeof(mpnCardManager))]
    public class JDPCardManager : mpnFieldOpsCardManager
    {
        #region Class Memebers
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        protected Guid _key;
        protected string _name;
        #endregion
        #region construtor
        public JDPCardManager()
        {
            _key = new Guid("6EF75AA5-4942-4F83-B555-04FDD3D30038");
            _name = "Raven JDP Card Manger";
        }
        #endregion

        #region Object overides

        /// <summary>
        /// Returns the display name, so lists that show the manager show that name.
        /// </summary>
        public override string ToString()
        {
            return _name;
        }
        #endregion


        #region Class Properties

        public JDPCardReader Card { get; set; }
        public override Guid Key
        {
            get { return _key; }
        }
        public override string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// Reports the version of the assembly that contains this manager.
        /// </summary>
        public override Version Version
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }
        #endregion
        /// <summary>
        /// Returns null rather than a reader without data, so callers must check for null before
        /// using the result.
        /// </summary>
        public override mpnFieldOpsCardReader GetFieldOpsCardReader(string baseFolder, mpnCardOptions options = null)
        {
            mpnFieldOpsCardReader ops = new JDPCardReader(baseFolder, this, options);
            return (ops.HasData) ? ops : null;
        }
    }
}
