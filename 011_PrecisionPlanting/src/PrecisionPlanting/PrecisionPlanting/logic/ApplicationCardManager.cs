using TorraNor.LandeFen.CardManager;
using TorraNor.Resource.Data;
using log4net;
using System;
using System.ComponentModel.Composition;
using System.Reflection;

namespace TorraNor.LandeFen.CardManagers.PrecisionPlanting
{
    /// <summary>
    /// This is a managed extension for the TorraNor application to project data.  This class
    /// defines basic information about the extension itself
    /// </summary>
    [Export(typeof(mpnCardManager))]

    public class ApplicationCardManager : mpnFieldOpsCardManager
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected Guid _key;

        /// <summary>
        /// The name of the card manager
        /// </summary>
        protected string _name;

        public ApplicationCardManager()
        {
            // This key is stored with archived files and stamped on op regions as CardManagerRef.
            // Changing it means earlier archives are no longer matched to this manager.
            _key = new Guid("7429609B-B335-4666-811F-DA7B0C74AB65");
            _name = "Precision Planting 20/20 Card Manager";
        }

        /// <summary>
        /// The Unique identifier value for this card manager
        /// </summary>
        public override Guid Key
        {
            get
            {
                return _key;
            }
        }

        /// <summary>
        /// The presentation name for this card manager
        /// </summary>
        public override string Name
        {
            get
            {
                return _name;
            }
        }

        /// <summary>
        /// The version of the card manager
        /// </summary>
        public override System.Version Version
        {
            get
            {
                // Taken from this assembly at each call, so archive sets record whatever build
                // actually wrote them.
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        #region ICardManager interface methods

        /// <summary>
        /// Returns the appropriate card reader for the data on the provided card.  If the card can't
        /// be read null is returned.
        /// </summary>
        /// <param name="baseFolder"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public override mpnFieldOpsCardReader GetFieldOpsCardReader(string baseFolder, mpnCardOptions options = null)
        {
            // The reader decides in its constructor whether the folder holds card data. Callers
            // get null rather than an empty reader when it does not.
            mpnFieldOpsCardReader cardReader = new AppliedCardReader(baseFolder, this, options);
            if (cardReader.HasData)
                return cardReader;

            return null;
        }

        /// <summary>
        /// Gets the card writer for this card manager
        /// </summary>
        /// <param name="baseFolder"></param>
        /// <param name="resources"></param>
        /// <param name="productDataSet"></param>
        /// <param name="configuration"></param>
        /// <returns></returns>
        public override mpnCardWriter GetCardWriter(string baseFolder, mpnResourceDataSet resources, mpnProductDataSet productDataSet, mpnVRAWriterConfiguration configuration)
        {
            return new ShapefileCardWriter(baseFolder, configuration, resources, productDataSet, this);
        }

        /// <summary>
        /// Indicates whether the card manager supports card writing
        /// </summary>
        public override bool CanWriteCards
        {
            get
            {
                // Writing is always supported. GetCardWriter returns a shapefile writer for any
                // input.
                return true;
            }
        }

        #endregion

        /// <summary>
        /// Returns the string representation of the card manager
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return _name;
        }
    }
}
