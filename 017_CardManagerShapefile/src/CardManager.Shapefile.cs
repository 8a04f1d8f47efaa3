/*
 * Registers a card manager, exported through MEF under the mpnCardManager contract, that hands out
 * shapefile card writers. The constructor fixes its key and display name. GetCardWriter builds a
 * ShapefileCardWriter and passes the manager itself in. That writer later reads Key and Name back
 * from the manager to label its capabilities.
 */
using System;
using System.ComponentModel.Composition;
using System.Reflection;

using log4net;

using TorraNor.Resource.Data;
using TorraNor.Utilities;

using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;

namespace TorraNor.LandeFen.CardManagers.Shapefile
{
    /// <summary>
    /// The Shapefile Card Manager.
    /// </summary>
    [Export(typeof(mpnCardManager))]
    public class ShapefileCardManager : mpnCardManager
    {
        #region Constants
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion // Constants

        #region Fields
        protected  Guid _key;
        protected  string _name;
        #endregion // Fields

        #region Constructor
        public ShapefileCardManager() 
        {
            // Fixed key, so the manager keeps the same identity on every run; the writer copies it
            // into its capabilities as ManagerKey.
            _key = new Guid("C1D2BD7C-232F-44F4-864E-E5C9BD52E707");
            _name = "Shapefile";
        }
        #endregion // Constructor

        #region Methods
        public override mpnCardWriter GetCardWriter(string baseFolder, mpnResourceDataSet resources, mpnProductDataSet productDataSet, mpnVRAWriterConfiguration configuration)
        {
            // The argument order differs from this method's own order: configuration moves ahead
            // of resources, to match the writer's constructor.
            return new ShapefileCardWriter(baseFolder, configuration, resources, productDataSet, this);
        }
        #endregion // Methods

        #region Properties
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
            // Read from the assembly that holds this code, so it follows that assembly's build
            // version instead of a stored value.
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }
        /// <summary>
        /// If this card manager can write cards in the same way as VRA and RX file. 
        /// If true, it'll be included when writing VRA and RX files.
        /// </summary>
        public override bool CanWriteCards
        {
            get { return true; }
        }
        #endregion // Properties

        #region Helpers
        public override string ToString()
        {
            return _name;
        }
        #endregion Helpers
    }
}
