/*
 * A MEF-exported card manager for CNH Pro1200/IntelliView12 ISO cards that only writes. It reports
 * no resource-card reading, creates ISO1200Writer instances for a base folder, and builds CNH ISO
 * exporters set to Pro12IntelliView12 compatibility. Key and name are fixed in the constructor,
 * and the version is that of the executing assembly.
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
    public class ISO1200CardManager : mpnCardManager
    {

        /// <summary>
        /// Key, Name and ToString return these two fields as set by the constructor.
        /// </summary>
        protected Guid _key;
        protected string _name;

        public ISO1200CardManager()
        {
            _key = new Guid("D8E92C91-61C5-479C-8561-9205D197DD41");
            _name = "CNH Pro1200/IntelliView12 ISO";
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
            return new ISO1200Writer(baseFolder, configuration, resources, productDataSet, this);
        }
        public override bool CanWriteCards => true;
        #endregion
        public override string ToString()
        {
            return _name;
        }

        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger("CNHVoyager2." + System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.Name);

        /// <summary>
        /// The version argument is ignored, so every exporter uses the same compatibility.
        /// </summary>
        public override ICardExporter CreateCardExporter(string outputPath, Export export, int? version)
        {
            return new CNHISOCardExporter(outputPath, ISOCompatibility.Pro12IntelliView12, export);
        }
    }
}
