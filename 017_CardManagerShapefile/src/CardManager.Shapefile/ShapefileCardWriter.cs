/*
 * Writes prescription (Rx) cards as shapefiles and describes what that writer can do. The
 * constructor pairs a fixed writer key with a ShapefileExporter aimed at the output path and hands
 * both to the mpnShapefileCardWriter base. CapabilitiesCore builds a fresh capabilities object on
 * each read. It lists the supported card kinds, the cell-size limits, the file-name templates and
 * one user-facing property, and it takes Key and Name from the owning card manager through the
 * CardManager property. PublishResourcesCore writes nothing and only returns a notice.
 */
using System;
using System.Reflection;

using log4net;

using TorraNor.Resource.Data;
using TorraNor.Utilities;

using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;


namespace TorraNor.LandeFen.CardManagers.Shapefile
{
    /// <summary>
    /// Can write rx shapefiles that contain product shapes
    /// </summary>
    public class ShapefileCardWriter : mpnShapefileCardWriter
    {
        #region Constants
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Identifies this writer; it is passed to the base constructor and shown again as
        /// WriterKey in the capabilities.
        /// </summary>
        private static readonly Guid _key = new Guid("C5A849F3-BF93-4FD7-BEA6-3F7F8D13DB65");
        #endregion // Constants

        #region Constructor
        public ShapefileCardWriter(
            string outputPath, mpnVRAWriterConfiguration configuration,
            mpnResourceDataSet resourceDataSet, mpnProductDataSet productDataSet, mpnCardManager manager)
            : base(_key, new ShapefileExporter(outputPath), outputPath, configuration, resourceDataSet, productDataSet, manager)
        {
        }
        #endregion // Constructor

        #region Properties
        protected override mpnCardWriterCapabilities CapabilitiesCore
        {
            get
            {
                // A new object is built on every get, so a caller's changes to one returned
                // instance do not carry over to the next read.
                mpnCardWriterCapabilities toRet = new mpnCardWriterCapabilities();
                toRet.SupportsSetupCard = false; // no setup supported
                toRet.SupportsRxCard = true; // prescription supported
                toRet.WriterName = "Generic Shapefile"; // user-readable software name
                toRet.WriterKey = _key;
                toRet.RasterizationRequirement = mpnCardWriterRasterizationRequirement.PostGroup;
                toRet.SupportsControllerUnits = true;

                // The default sits inside the 0.1 m minimum and the unbounded maximum set below;
                // 9.144 m is 30 × 0.3048 m.
                toRet.DefaultCellSizeInMeters = 9.144; // 30 ft
                toRet.MinimumCellSizeInMeters = 0.1;
                toRet.MaximumCellSizeInMeters = double.MaxValue;
                // No maximum cell size.

                toRet.ManagerKey = this.CardManager.Key;
                toRet.ManagerName = this.CardManager.Name;

                // The tokens sit between percent signs. The backslash variants read as nested
                // folder paths, for example a FieldName folder under a FarmName folder. The
                // underscore variants join the same tokens into a single flat name.
                toRet.AvailableFileNameTemplates.Add("%ShortName%");
                toRet.AvailableFileNameTemplates.Add("%ProductName%");
                toRet.AvailableFileNameTemplates.Add(@"%FieldID%\%ProductID%");
                toRet.AvailableFileNameTemplates.Add(@"%FieldID%\%CropID%\%ProductID%");
                toRet.AvailableFileNameTemplates.Add(@"%FarmID%\%FieldID%");
                toRet.AvailableFileNameTemplates.Add(@"%FarmID%\%FieldID%\%ProductID%");
                toRet.AvailableFileNameTemplates.Add(@"%FarmID%\%FieldID%\%CropID%\%ProductID%");
                toRet.AvailableFileNameTemplates.Add(@"%FieldName%\%ProductName%");
                toRet.AvailableFileNameTemplates.Add(@"%FieldName%\%CropName%\%ProductName%");
                toRet.AvailableFileNameTemplates.Add(@"%FarmName%\%FieldName%");
                toRet.AvailableFileNameTemplates.Add(@"%FarmName%\%FieldName%\%ProductName%");
                toRet.AvailableFileNameTemplates.Add(@"%FarmName%\%FieldName%\%CropName%\%ProductName%");
                toRet.AvailableFileNameTemplates.Add("%FieldID%_%ProductID%");
                toRet.AvailableFileNameTemplates.Add("%FieldID%_%CropID%_%ProductID%");
                toRet.AvailableFileNameTemplates.Add("%FarmID%_%FieldID%");
                toRet.AvailableFileNameTemplates.Add("%FarmID%_%FieldID%_%ProductID%");
                toRet.AvailableFileNameTemplates.Add("%FarmID%_%FieldID%_%CropID%_%ProductID%");
                toRet.AvailableFileNameTemplates.Add("%FieldName%_%ProductName%");
                toRet.AvailableFileNameTemplates.Add("%FieldName%_%CropName%_%ProductName%");
                toRet.AvailableFileNameTemplates.Add("%FarmName%_%FieldName%");
                toRet.AvailableFileNameTemplates.Add("%FarmName%_%FieldName%_%ProductName%");
                toRet.AvailableFileNameTemplates.Add("%FarmName%_%FieldName%_%CropName%_%ProductName%");
                toRet.AvailableFileNameTemplates.Add("%FieldID%");
                toRet.AvailableFileNameTemplates.Add("%FieldName%");



                // A single selectable property that offers two fixed choices; with CanFreeForm
                // false, only these strings are meant to be chosen.
                mpnCardWriterProperty prp = new mpnCardWriterProperty();
                prp.Name = "RX Files";
                prp.Values.Add("One file per product");
                prp.Values.Add("All products on one file");
                prp.CanFreeForm = false;
                prp.Visible = true;
                prp.PropertyScope = mpnVRAWriterPropertyScopes.VRAWriter;

                toRet.Properties.Add(prp);

                return toRet;
            }
        }
        #endregion // Properties

        #region Methods
        /// <summary>
        /// Resource export is not supported by the ShapefileCardWriter.
        /// </summary>
        protected override mpnDiagnostics PublishResourcesCore()
        {
            // The lack of support is reported as a Notice entry in the returned diagnostics
            // instead of by throwing; nothing is written.
            mpnDiagnostics returnValue = new mpnDiagnostics();

            // Log this.
            returnValue.Add( mpnDiagnosticType.Notice, 
                             @"Resource export is not supported on the Shapefile Card Writer", 
                             string.Empty, 
                             string.Empty, 
                             84, 
                             "PublishResourcesCore" );
            return returnValue;
        }

        #endregion // Methods
    }
}
