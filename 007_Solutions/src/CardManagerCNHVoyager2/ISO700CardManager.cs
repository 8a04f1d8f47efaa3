/*
 * A MEF-exported card manager for CNH Pro600-700/IntelliView3-4 ISO cards that only writes. It
 * reports no resource-card reading, creates ISO700Writer instances for a base folder, and builds
 * CNH ISO exporters set to Pro6IntelliView3 compatibility. Key and name are fixed in the
 * constructor, and the version is that of the executing assembly.
 */
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.ISO;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.Resource.Data;
using System;
using System.ComponentModel.Composition;
using System.Reflection;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
    [Export(typeof(mpnCardManager))]
    public class ISO700CardManager : mpnCardManager
    {

        /// <summary>
        /// Key, Name and ToString return these two fields as set by the constructor.
        /// </summary>
        protected Guid _key;
        protected string _name;

        public ISO700CardManager()
        {
            _key = new Guid("77593B55-FD74-4719-B393-0224190DA459");
            _name = "CNH Pro600-700/IntelliView3-4 ISO";
        }

        #region IMachineConfiguration Members

        public override bool CanReadResourcesCards
        {
            get { return false; }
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
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }



        #endregion


        #region CreateCardWriter

        public override mpnCardWriter
            GetCardWriter(
              string baseFolder
            , mpnResourceDataSet resources
            , mpnProductDataSet productDataSet
            , mpnVRAWriterConfiguration configuration
            )
        {
            return new ISO700Writer(baseFolder, configuration, resources, productDataSet, this);
        }
        public override bool CanWriteCards => true;
        #endregion
        public override string ToString()
        {
            return _name;
        }

        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger("CNHVoyager2." + System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.Name);

        /// <summary>
        /// The version argument is ignored, so every exporter uses Pro6IntelliView3 compatibility.
        /// </summary>
        public override ICardExporter CreateCardExporter(string outputPath, Export export, int? version)
        {
            return new CNHISOCardExporter(outputPath, ISOCompatibility.Pro6IntelliView3, export);
        }
    }
}
