/*
 * Plugs the AgLeader Versa card format into the card manager framework as a MEF export,
 * identifying itself by a fixed GUID key, a display name and the assembly's version. Callers get
 * readers, writers and exporters through its factory methods. Each reader and the writer receives
 * the base folder and this manager. It declares that it can both read resource cards and write
 * cards.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.Resource.Data;
using System;
using System.ComponentModel.Composition;
using System.Reflection;

namespace TorraNor.LandeFen.CardManagers.AgLeaderVersatile
{
    /// <summary>
    /// MEF registers the class under the mpnCardManager contract, so a composition container can
    /// discover it without a direct reference.
    /// </summary>
    [Export(typeof(mpnCardManager))]
    public class VersaCardManager : mpnFieldOpsCardManager
    {
        protected Guid _key;
        protected string _name;
        public VersaCardManager()
        {
            //This GUID will remain the same for each version of this assembly
            _key = new Guid("4E4CB953-1E98-47A8-A99F-76AE01863631");
            _name = "AgLeader Versa";
        }
        public override bool CanReadResourcesCards { get { return true; } }

        public override bool CanWriteCards
        {
            get
            {
                return true;
            }
        }

        public override System.Guid Key
        {
            get
            {
                return _key;
            }
        }

        public override string Name
        {
            get { return _name; }
        }

        public override Version Version
        {
            // Read from the executing assembly on each call, so it follows the build while Key
            // stays fixed.
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }
        public override mpnFieldOpsCardReader GetFieldOpsCardReader(string baseFolder, mpnCardOptions options = null)
        {
            VersaFieldOpsCardReader  reader = new VersaFieldOpsCardReader(baseFolder, this, options);
            // A reader that finds no data yields null, so callers must null-check the result.
            if (reader.HasData)
            { return reader; }
            else
            { return null; }
        }

        public override mpnResourcesCardReader GetResourcesCardReader(string baseFolder, mpnCardOptions options = null)
        {
            return new ResourcesCardReader(baseFolder, this, options);
        }

        public override mpnCardWriter GetCardWriter(
            string baseFolder, 
            mpnResourceDataSet resources, 
            mpnProductDataSet productDataSet, 
            mpnVRAWriterConfiguration configuration)
        {
            return new VersaCardWriter(baseFolder, configuration, resources, productDataSet, this);
        }

        public override ICardExporter CreateCardExporter(string outputPath, Export export, int? version)
        {
            // Only the path and export reach the exporter; the version argument is not passed on.
            return new VersaCardExporter(outputPath, export);
        }

        public override string ToString()
        {
            return _name;
        }

        #region Privates
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.Name);
        #endregion
    }
}
