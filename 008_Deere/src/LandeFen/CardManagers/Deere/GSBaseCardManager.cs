/*
 * Card manager whose key and name are fixed at construction and whose version is that of the
 * executing assembly. Reading goes through GetCardReaderCore, and a reader without data is turned
 * into null. Writing delegates straight to GetCardWriterCore, and exporting builds a
 * GSCardExporter for a required version.
 */
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.Geometry;
using TorraNor.Resource.Data;
using System;
using System.CodeDom.Compiler;
using System.Reflection;
using log4net;

namespace TorraNor.LandeFen.CardManagers.Deere {
    public partial class GSBaseCardManager : mpnFieldOpsCardManager {
        private static readonly log4net.ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        protected Guid _key;
        protected string _name;

        public GSBaseCardManager(Guid key, string name) {
            _key = key;
            _name = name;
        }

        public override Guid Key {
            get { return _key; }
        }

        public override string Name {
            get { return _name; }
        }
        public override System.Version Version {
            get {
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        /// <summary>
        /// Callers get null rather than an empty reader, so a null result means no data was found
        /// under baseFolder.
        /// </summary>
        public override mpnFieldOpsCardReader GetFieldOpsCardReader(string baseFolder, mpnCardOptions options = null) {
            mpnFieldOpsCardReader cardReader = GetCardReaderCore(baseFolder, options);
            if (cardReader.HasData) {
                return cardReader;
            }
            else return null;
        }

        public override mpnCardWriter GetCardWriter(string baseFolder, mpnResourceDataSet resources, mpnProductDataSet productDataSet, mpnVRAWriterConfiguration configuration) {
            return GetCardWriterCore(baseFolder, resources, productDataSet, configuration);
        }

        public override string ToString() {
            return this._name;
        }
        /// <summary>
        /// A version is required: null throws ArgumentNullException before any exporter is made,
        /// and the value goes to GSCardExporter together with the output path and export.
        /// </summary>
        public override ICardExporter CreateCardExporter(string outputPath, TorraNor.LandeFen.CardManager.Exporter.Export export, int? version) {
            if(!version.HasValue) { throw new ArgumentNullException("version"); }
            return new GSCardExporter(version.Value, outputPath, export);
        }
    }
}
