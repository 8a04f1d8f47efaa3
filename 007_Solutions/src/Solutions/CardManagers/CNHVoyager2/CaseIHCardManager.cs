using System;
using System.ComponentModel.Composition;
using System.Reflection;
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.Resource.Data;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
    /// <summary>
    /// Exported through MEF as an mpnCardManager so composition discovers it. It hands out
    /// CaseIHWriter instances.
    /// </summary>
    [Export(typeof(mpnCardManager))]
    public class CaseIHCardManager : mpnCardManager
    {
        #region Private Members

        private static readonly ILog _logger = LogManager.GetLogger(
            MethodBase.GetCurrentMethod().DeclaringType);

        protected Guid _key;
        protected String _name;
        #endregion

        #region Constructors

        /// <summary>
        /// Create a new instance of the card manager.
        /// </summary>
        public CaseIHCardManager()
        {
            // This key is copied into writer capabilities as ManagerKey, so it must stay fixed for
            // the manager to keep its identity.
            _key = new Guid("4816799D-6B95-4932-81DF-AF57EE6CE88F");
            _name = "Case IH";
        }

        /// <summary>
        /// True if this card manager supports reading resource cards, else
        /// false.
        /// </summary>
        public override bool CanReadResourcesCards
        {
            // Write-only manager: resource cards cannot be read through it.
            get { return false; }
        }

        /// <summary>
        /// Unique key of the card manager.
        /// </summary>
        public override Guid Key
        {
            get { return _key; }
        }

        /// <summary>
        /// Name of the card manager.
        /// </summary>
        public override String Name
        {
            get { return _name; }
        }

        /// <summary>
        /// Version of the card manager.
        /// </summary>
        public override Version Version
        {
            // Every manager in this assembly reports the same version, taken from the assembly.
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        /// <summary>
        /// Get an instance of the card writer.
        /// </summary>
        /// <returns>An instance of a card writer.</returns>
        public override mpnCardWriter GetCardWriter(string baseFolder,
            mpnResourceDataSet resources, mpnProductDataSet productDataSet,
            mpnVRAWriterConfiguration configuration)
        {
            // Each call creates a new writer. Note the argument order: configuration comes before
            // resources in the writer constructor.
            return new CaseIHWriter(baseFolder, configuration, resources,
                productDataSet, this);
        }

        /// <summary>
        /// True if this card manager supports writing cards, else false.
        /// </summary>
        public override bool CanWriteCards
        {
            get { return true; }
        }

        /// <summary>
        /// Short description of the card manager.
        /// </summary>
        public override String ToString()
        {
            return _name;
        }

        #endregion
    }
}
