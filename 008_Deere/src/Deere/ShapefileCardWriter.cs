/*
 * Prescription card writer for Deere shapefiles. It builds on the shared shapefile writer and
 * writes through a DeereShapefileExporter, so files land in the "Rx" subfolder of the output path.
 * Its capabilities report prescription cards only, with no setup cards, and a preference for
 * gridded rasterization. They also list fixed cell-size limits, a fixed set of file-name templates
 * and one "RX Files" choice. The manager key and name in the capabilities come from the owning
 * card manager.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.Resource.Data;
using System;
using System.Reflection;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    public class ShapefileCardWriter : mpnShapefileCardWriter
    {
        #region Private Fields

        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Key that identifies this writer; it is passed to the base class and reported as
        /// WriterKey.
        /// </summary>
        private static readonly Guid _key = new Guid("452132C5-3A4D-4209-A6A4-E2F2CC9F46F2");

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// The exporter gets only outputPath, so its Export argument stays null.
        /// </summary>
        public ShapefileCardWriter(string outputPath, mpnVRAWriterConfiguration configuration, mpnResourceDataSet resourceDataSet, mpnProductDataSet productDataSet, mpnCardManager manager)
            : base(_key, new DeereShapefileExporter(outputPath), outputPath, configuration, resourceDataSet, productDataSet, manager)
        {
        }

        /// <summary>
        /// Builds a new capabilities object on each read, so changes a caller makes to one copy do
        /// not carry over.
        /// </summary>
        protected override mpnCardWriterCapabilities CapabilitiesCore
        {
            get
            {
                var result = new mpnCardWriterCapabilities();
                result.SupportsSetupCard = false;
                result.SupportsRxCard = true;
                result.WriterName = "Deere Shapefile";
                result.WriterKey = _key;
                result.RasterizationRequirement = mpnCardWriterRasterizationRequirement.PreferGridded;
                result.SupportsControllerUnits = true;
                result.DefaultCellSizeInMeters = 9.144;
                // Cell sizes must be at least 0.1 m and have no practical upper limit; 9.144 m is
                // the default.
                result.MinimumCellSizeInMeters = 0.1;
                result.MaximumCellSizeInMeters = double.MaxValue;
                result.ManagerKey = CardManager.Key;
                result.ManagerName = CardManager.Name;

                // Each template is a %Name% token, or tokens joined by underscores;
                // "%FarmID%_%FieldID%", for example, joins the farm and field IDs.
                result.AvailableFileNameTemplates.Add("%ShortName%");
                result.AvailableFileNameTemplates.Add("%ProductName%");

                result.AvailableFileNameTemplates.Add("%FieldID%_%ProductID%");
                result.AvailableFileNameTemplates.Add("%FieldID%_%CropID%_%ProductID%");
                result.AvailableFileNameTemplates.Add("%FarmID%_%FieldID%");
                result.AvailableFileNameTemplates.Add("%FarmID%_%FieldID%_%ProductID%");
                result.AvailableFileNameTemplates.Add("%FarmID%_%FieldID%_%CropID%_%ProductID%");

                result.AvailableFileNameTemplates.Add("%FieldName%_%ProductName%");
                result.AvailableFileNameTemplates.Add("%FieldName%_%CropName%_%ProductName%");
                result.AvailableFileNameTemplates.Add("%FarmName%_%FieldName%");
                result.AvailableFileNameTemplates.Add("%FarmName%_%FieldName%_%ProductName%");
                result.AvailableFileNameTemplates.Add("%FarmName%_%FieldName%_%CropName%_%ProductName%");

                result.AvailableFileNameTemplates.Add("%FieldID%");
                result.AvailableFileNameTemplates.Add("%FieldName%");

                // Single configuration-level choice between one file per product and all products
                // in one file; CanFreeForm is false, so only these two values can be chosen.
                var pfl = new mpnCardWriterProperty();
                pfl.Name = "RX Files";
                pfl.Values.Add("One file per product");
                pfl.Values.Add("All products on one file");
                pfl.CanFreeForm = false;
                pfl.Visible = true;
                pfl.PropertyScope = mpnVRAWriterPropertyScopes.Configuration;
                result.Properties.Add(pfl);
                return result;
            }
        }

        #endregion Public Constructors
    }
}
