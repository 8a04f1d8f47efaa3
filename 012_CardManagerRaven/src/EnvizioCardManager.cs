/*
 * Sets up a card manager for one display model that can write cards but cannot read resource
 * cards. It hands card writing to EnvizioWriter and exporting to EnvizioExporter. Its key and name
 * are fixed in the constructor, and its version is read at call time.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.Resource.Data;
using System;
using System.ComponentModel.Composition;
using System.Reflection;

namespace TorraNor.LandeFen.CardManagers.Raven
{
    /// <summary>
    /// The MEF Export attribute publishes this class under the mpnCardManager contract, so a
    /// composition container can find it.
    /// </summary>
    [Export(typeof(mpnCardManager))]
    public class EnvizioCardManager : mpnCardManager
    {
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        protected Guid _key;
        protected string _name;

        public EnvizioCardManager()
        {
            _key = new Guid("909677EC-26FD-4CB1-8320-8D08FE6A0E56");
            _name = "Raven Envizio Pro";
        }


        public override bool CanReadResourcesCards
        {
            get
            {
                return false;
            }
        }


        public override Guid Key
        {
            get
            {
                return _key;
            }
        }


        public override string Name
        {
            get
            {
                return _name;
            }
        }


        public override Version Version
        {
            get
            {
                // Reports the version of the assembly that holds this code, not a separate
                // constant.
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }


        public override mpnCardWriter GetCardWriter(string baseFolder, mpnResourceDataSet resources, mpnProductDataSet productDataSet, mpnVRAWriterConfiguration configuration)
        {
            // The configuration moves to second place here, matching the writer's parameter order.
            return new EnvizioWriter(baseFolder, configuration, resources, productDataSet, this);
        }

        public override ICardExporter CreateCardExporter(string outputPath, Export export, int? version)
        {
            // The version argument is ignored.
            return new EnvizioExporter(outputPath, export);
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
