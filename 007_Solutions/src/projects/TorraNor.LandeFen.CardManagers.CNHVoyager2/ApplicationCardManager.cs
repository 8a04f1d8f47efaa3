/*
 * Exports through MEF, as an mpnCardManager, a card manager with a fixed GUID and display name
 * that handles application data. Reading goes to AppliedCardReader, writing to Vyg2CardWriter and
 * exporting to Vyg2CardExporter. CreateCardExporter ignores its version argument.
 */
using System;
using System.ComponentModel.Composition;
using System.Reflection;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using log4net;
using TorraNor.Resource.Data;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
    [Export(typeof (mpnCardManager))]
    public class ApplicationCardManager : BaseCardManager
    {
        /// <summary>
        /// The logger name is the class name prefixed with "CNHVoyager2.", grouping this plugin's
        /// log output.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger("CNHVoyager2." + MethodBase.GetCurrentMethod().DeclaringType.Name);

        public ApplicationCardManager()
            : base(new Guid("6639AB13-B460-446D-B202-7DCC6BF97440"), "CNH Voyager2 Application")
        {
        }

        protected override FieldOpsCardReader CreateCardCore(string baseFolder, mpnCardOptions options)
        {
            // The reader receives this manager, so files it creates can refer back to the manager
            // that made them.
            return new AppliedCardReader(baseFolder, this, options);
        }

        public override mpnCardWriter GetCardWriter(string baseFolder, mpnResourceDataSet resources,
                                                    mpnProductDataSet productDataSet,
                                                    mpnVRAWriterConfiguration configuration)
        {
            return new Vyg2CardWriter(baseFolder, configuration, resources, productDataSet, this);
        }

        public override ICardExporter CreateCardExporter(string outputPath, Export export, int? version)
        {
            return new Vyg2CardExporter(outputPath, export);
        }

        /// <summary>
        /// Always true, so this manager advertises card writing.
        /// </summary>
        public override bool CanWriteCards
        {
            get { return true; }
        }
    }
}
