/*
 * A card manager made available for discovery through the composition Export attribute as an
 * mpnCardManager. It identifies itself by a fixed key and display name, reports the executing
 * assembly's version, and creates a setup card writer on request.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.Resource.Data;
using System;
using System.ComponentModel.Composition;
using System.Reflection;

namespace TorraNor.LandeFen.CardManagers.PrecisionPlanting
{
    [Export( typeof( mpnCardManager ) )]
    public class SetupWriterCardManager : mpnCardManager
    {
        protected Guid _key;
        protected string _name;

        private static readonly ILog _logger = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

        public SetupWriterCardManager() : base()
        {
            _key = new Guid( "6253F172-FD2B-43A8-8DC9-7B0DEE77FD20" );
            _name = "Precision Planting 20/20 Setup Card Manager";
        }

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
            // The version is read from the assembly's metadata on every access.
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        /// <summary>
        /// Each call creates a new writer with its own ResourceWriter, so collected resources do
        /// not carry over between publishes.
        /// </summary>
        public override mpnCardWriter GetCardWriter( string baseFolder, mpnResourceDataSet resources, mpnProductDataSet productDataSet, mpnVRAWriterConfiguration configuration )
        {
            return new SetupCardWriter( baseFolder, configuration, resources, productDataSet, this );
        }

        public override bool CanWriteCards
        {
            get { return true; }
        }

        public override string ToString()
        {
            return _name;
        }
    }
}
