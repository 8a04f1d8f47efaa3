/*
 * Declares an mpnCardManager export for MEF that writes TGT cards. Its key and display name are
 * fixed in the constructor, and its version comes from the executing assembly. GetCardWriter
 * creates a new TGTApplicationCardWriter on each call, passing this manager along with the folder,
 * configuration, resources and product data.
 */
using TorraNor.LandeFen.CardManager;
using TorraNor.Resource.Data;
using System;
using System.ComponentModel.Composition;
using System.Reflection;
using log4net;

namespace TorraNor.LandeFen.CardManagers.AgLeader
{
    [Export(typeof(mpnCardManager))]
    public class TGTCardManager : mpnCardManager
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected Guid _key;
        protected string _name;

        public TGTCardManager()
        {
            // Key returns this fixed value, so every instance reports the same identity.
            _key = new Guid("75F80448-2F35-4B26-ACF3-6595BD71F629");
            _name = "AgLeader TGT";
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
            // Reports the version of the assembly that holds this class.
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        /// <summary>
        /// Each call makes a new writer; nothing is cached between calls.
        /// </summary>
        public override mpnCardWriter GetCardWriter(string baseFolder, mpnResourceDataSet resources, mpnProductDataSet productDataSet, mpnVRAWriterConfiguration configuration)
        {
            return new TGTApplicationCardWriter(baseFolder, configuration, resources, productDataSet, this);
        }

        public override bool CanWriteCards
        {
            get
            {
                return true;
            }
        }
        public override string ToString()
        {
            return _name;
        }
    }
}
