/*
 * Writes prescriptions as shapefiles by building on mpnShapefileCardWriter, and uses a
 * ResourceWriter to also produce the setup data. Each published work item first registers its
 * grower, farm, field, crops and seed products. The prescription output is then redirected into
 * the same subfolder as the boundary shapefiles. EndPublishCore writes the configuration and JSON
 * files from everything gathered during the publish.
 */
using System;
using System.IO;
using System.Reflection;
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.Resource.Data;
using TorraNor.Utilities;

namespace TorraNor.LandeFen.CardManagers.PrecisionPlanting
{
    public class ShapefileCardWriter : mpnShapefileCardWriter
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly Guid _key = new Guid( "34CB5437-47F8-40FB-A464-88EC68D395FA" );
        /// <summary>
        /// Shared by resource publishing, each work item and end of publish, so it gathers state
        /// across the whole publish.
        /// </summary>
        private ResourceWriter _resourceWriter;

        public ShapefileCardWriter( string outputPath, 
            mpnVRAWriterConfiguration configuration, 
            mpnResourceDataSet resourceDataSet, 
            mpnProductDataSet productDataSet,
            mpnCardManager manager ) : 
            base( _key, outputPath, configuration, resourceDataSet, productDataSet, manager )
        {
            _resourceWriter = new ResourceWriter( this );
        }

        /// <summary>
        /// Declares prescription-card support only, with rasterization required on a separate
        /// layer. Cell size may range from 0.1 m upward with no upper bound.
        /// </summary>
        protected override mpnCardWriterCapabilities CapabilitiesCore
        {
            get
            {
                mpnCardWriterCapabilities retVal = new mpnCardWriterCapabilities();
                retVal.SupportsSetupCard = false;
                retVal.SupportsRxCard = true;
                retVal.WriterName = "Precision Planting Shapefile";
                retVal.WriterKey = _key;
                retVal.RasterizationRequirement = mpnCardWriterRasterizationRequirement.RequiredOnSeparateLayer;
                retVal.SupportsControllerUnits = true;
                retVal.DefaultCellSizeInMeters = 9.144; // 30 feet per side.
                retVal.MinimumCellSizeInMeters = 0.1;
                retVal.MaximumCellSizeInMeters = double.MaxValue;
                retVal.ManagerKey = this.CardManager.Key;
                retVal.ManagerName = this.CardManager.Name;

                // The fixed set of output file-name patterns offered to the user.
                retVal.AvailableFileNameTemplates.Add( "%ShortName%" );
                retVal.AvailableFileNameTemplates.Add( "%ProductName%" );
                retVal.AvailableFileNameTemplates.Add( "%FieldID%_%ProductID%" );
                retVal.AvailableFileNameTemplates.Add( "%FieldID%_%CropID%_%ProductID%" );
                retVal.AvailableFileNameTemplates.Add( "%FarmID%_%FieldID%" );
                retVal.AvailableFileNameTemplates.Add( "%FarmID%_%FieldID%_%ProductID%" );
                retVal.AvailableFileNameTemplates.Add( "%FarmID%_%FieldID%_%CropID%_%ProductID%" );
                retVal.AvailableFileNameTemplates.Add( "%FieldName%_%ProductName%" );
                retVal.AvailableFileNameTemplates.Add( "%FieldName%_%CropName%_%ProductName%" );
                retVal.AvailableFileNameTemplates.Add( "%FarmName%_%FieldName%" );
                retVal.AvailableFileNameTemplates.Add( "%FarmName%_%FieldName%_%ProductName%" );
                retVal.AvailableFileNameTemplates.Add( "%FarmName%_%FieldName%_%CropName%_%ProductName%" );
                retVal.AvailableFileNameTemplates.Add( "%FieldID%" );
                retVal.AvailableFileNameTemplates.Add( "%FieldName%" );

                // A choice between two fixed values, with no free text, applied per prescription.
                mpnCardWriterProperty outputFilesProperty = new mpnCardWriterProperty();
                outputFilesProperty.Name = "RX Files";
                outputFilesProperty.Values.Add( "One file per product" );
                outputFilesProperty.Values.Add( "All products on one file" );
                outputFilesProperty.CanFreeForm = false;
                outputFilesProperty.Visible = true;
                outputFilesProperty.PropertyScope = mpnVRAWriterPropertyScopes.Rx;

                retVal.Properties.Add( outputFilesProperty );

                return retVal;
            }
        }

        protected override mpnDiagnostics BeginPublishCore()
        {
            mpnDiagnostics diagnostics = new mpnDiagnostics();

            try
            {
                Directory.CreateDirectory( this.OutputPath );
            }
            catch ( Exception e )
            {
                diagnostics.Add( mpnDiagnosticType.Error, e.Message, "Precision Planting Card Writer", "BeginPublishCore" );
            }

            return diagnostics;
        }

        protected override mpnDiagnostics PublishResourcesCore()
        {
            mpnDiagnostics diagnostics = new mpnDiagnostics();
            // No work item is passed, so every resource allowed by the configuration is collected.
            _resourceWriter.AddResources( diagnostics );
            return diagnostics;
        }

        /// <summary>
        /// AddResources runs first, so the item's grower, farm and field names are set to the
        /// exported names before the base writer handles it. AddResources reports its own errors as
        /// diagnostics, so this catch handles failures from the later steps, which are logged and
        /// reported with the work item's context.
        /// </summary>
        protected override mpnDiagnostics PublishWorkItemCore( mpnVRAWorkItem item )
        {
            mpnDiagnostics diagnostics = new mpnDiagnostics();

            try
            {
                _resourceWriter.AddResources( diagnostics, item );
                // Prescriptions are written beside the boundary shapefiles in the data subfolder.
                this.RxOutputPathOverride = Path.Combine( this.OutputPath, ResourceWriter.DATA_FOLDER_NAME );
                diagnostics.Add( base.PublishWorkItemCore( item ) );
            }
            catch ( Exception e )
            {
                diagnostics.Add( mpnDiagnosticType.Error, e.Message, base.GetDiagnosticContextFromWorkItem( item ), "PublishWorkItemCore", e );
                logger.Error( e.Message );
            }

            return diagnostics;
        }

        protected override mpnDiagnostics EndPublishCore()
        {
            mpnDiagnostics diagnostics = new mpnDiagnostics();
            // Writes the configuration and JSON files from every resource and work item added
            // during this publish.
            _resourceWriter.EndPublish( diagnostics );
            return diagnostics;
        }
    }
}
