using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.Resource.Data;
using System;
using System.ComponentModel.Composition;
using System.Reflection;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
    /// <summary>
    /// A CNH Voyager 2 card manager.
    /// </summary>
    [Export(typeof(mpnCardManager))]
    public class NewHollandCardManager : mpnCardManager
    {
        #region Private Members

        /// <summary>
        /// The logger is named after the declaring type through reflection.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(
            MethodBase.GetCurrentMethod().DeclaringType);

        protected Guid _key;
        protected String _name;
        #endregion

        /// <summary>
        /// The key and name are fixed here and returned unchanged by Key, Name and ToString.
        /// </summary>
        public NewHollandCardManager()
        {
            // This key is copied into writer capabilities as ManagerKey, so changing it changes
            // the manager's identity.
            _key = new Guid("93A814A2-377D-4F6B-BD5B-36905A942AD5");
            _name = "New Holland";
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
            // Each call creates a new writer. Configuration comes before resources in the writer
            // constructor.
            return new NewHollandWriter(baseFolder, configuration, resources,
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
    }

}
