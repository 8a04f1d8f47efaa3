/*
 * Publishes prescription (Rx) cards as shapefiles, adding resource output on top of the inherited
 * shapefile pipeline. A ResourceWriter bound to this writer is called at three points. It is
 * called once with no work item when resources are published, again for each work item before the
 * base class exports it, and finally at end of publish, before the exporter is completed. Each
 * stage reports its messages through an mpnDiagnostics result.
 */
using System;
using log4net;
using System.Reflection;
using TorraNor.LandeFen.CardManager;
using TorraNor.Utilities;
using PrecisionPlanting.ADAPT;
using TorraNor.Resource.Data;
using log4net.Repository.Hierarchy;
using TorraNor.LandeFen.CardManager.Exporter;
using ApplicationDataModel = AgGateway.ADAPT.ApplicationDataModel;

namespace TorraNor.LandeFen.CardManagers.PrecisionPlanting.Writer
{
    public class ShapefileCardWriter : mpnShapefileCardWriter
    {
        /// <summary>
        /// Logger keyed to the declaring type; used only for exceptions caught while publishing a
        /// work item.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Identity of this writer; it is handed to the base constructor and reported again as
        /// WriterKey, so both uses share one value.
        /// </summary>
        private static readonly Guid _key = new Guid("34CB5437-47F8-40FB-A464-88EC68D395FA");

        /// <summary>
        /// Built once in the constructor with a reference back to this writer and used by all three
        /// publish stages.
        /// </summary>
        readonly ResourceWriter _resourceWriter;

        public ShapefileCardWriter(string outputPath,
            mpnVRAWriterConfiguration configuration,
            mpnResourceDataSet resourceDataSet,
            mpnProductDataSet productDataSet,
            mpnCardManager manager)
            : base(_key, new PPShapefileExporter(outputPath, null), outputPath, 
                  configuration, resourceDataSet, productDataSet, manager)
        {
            _resourceWriter = new ResourceWriter(this);
        }

        /// <summary>
        /// A new capabilities object is built on each read, so changes a caller makes to it do not
        /// carry over to later reads.
        /// </summary>
        protected override mpnCardWriterCapabilities CapabilitiesCore
        {
            get
            {
                mpnCardWriterCapabilities capabilities = new mpnCardWriterCapabilities();
                capabilities.SupportsSetupCard = false;
                capabilities.SupportsRxCard = true;
                capabilities.WriterName = "Precision Planting Shapefile";
                capabilities.WriterKey = _key;
                capabilities.RasterizationRequirement = mpnCardWriterRasterizationRequirement.PrescriptionDelegatesRasterization;
                capabilities.SupportsControllerUnits = true;
                // The default cell is 30 feet in meters: 30 × 0.3048 = 9.144 m. Because the
                // maximum is double.MaxValue, any size from 0.1 m up is accepted.
                capabilities.DefaultCellSizeInMeters = 30 * 0.3048;
                capabilities.MinimumCellSizeInMeters = 0.1;
                capabilities.MaximumCellSizeInMeters = double.MaxValue;
                capabilities.ManagerKey = CardManager.Key;
                capabilities.ManagerName = CardManager.Name;

                // Each entry is a file name pattern; the %...% tokens refer to farm, field, crop
                // or product names or IDs, joined by underscores.
                capabilities.AvailableFileNameTemplates.Add("%ShortName%");
                capabilities.AvailableFileNameTemplates.Add("%ProductName%");
                capabilities.AvailableFileNameTemplates.Add("%FieldID%_%ProductID%");
                capabilities.AvailableFileNameTemplates.Add("%FieldID%_%CropID%_%ProductID%");
                capabilities.AvailableFileNameTemplates.Add("%FarmID%_%FieldID%");
                capabilities.AvailableFileNameTemplates.Add("%FarmID%_%FieldID%_%ProductID%");
                capabilities.AvailableFileNameTemplates.Add("%FarmID%_%FieldID%_%CropID%_%ProductID%");
                capabilities.AvailableFileNameTemplates.Add("%FieldName%_%ProductName%");
                capabilities.AvailableFileNameTemplates.Add("%FieldName%_%CropName%_%ProductName%");
                capabilities.AvailableFileNameTemplates.Add("%FarmName%_%FieldName%");
                capabilities.AvailableFileNameTemplates.Add("%FarmName%_%FieldName%_%ProductName%");
                capabilities.AvailableFileNameTemplates.Add("%FarmName%_%FieldName%_%CropName%_%ProductName%");
                capabilities.AvailableFileNameTemplates.Add("%FieldID%");
                capabilities.AvailableFileNameTemplates.Add("%FieldName%");

                // With free-form entry off, "RX Files" can only take one of its two listed values,
                // and it is chosen once per session.
                mpnCardWriterProperty SingleFilePerSessionVisiblePropertyCapability = new mpnCardWriterProperty();
                SingleFilePerSessionVisiblePropertyCapability.Name = "RX Files";
                SingleFilePerSessionVisiblePropertyCapability.Values.Add("One file per product");
                SingleFilePerSessionVisiblePropertyCapability.Values.Add("All products on one file");
                SingleFilePerSessionVisiblePropertyCapability.CanFreeForm = false;
                SingleFilePerSessionVisiblePropertyCapability.Visible = true;
                SingleFilePerSessionVisiblePropertyCapability.PropertyScope = mpnVRAWriterPropertyScopes.PerSession;
                capabilities.Properties.Add(SingleFilePerSessionVisiblePropertyCapability);

                return capabilities;
            }
        }

        protected override mpnDiagnostics PublishResourcesCore()
        {
            mpnDiagnostics diagnostics = new mpnDiagnostics();
            // Resources are added with a null work item here; PublishWorkItemCore passes the
            // current item instead.
            _resourceWriter.AddResources(diagnostics, null);
            return diagnostics;
        }

        protected override mpnDiagnostics PublishWorkItemCore(mpnVRAWorkItem item)
        {
            mpnDiagnostics diagnostics = new mpnDiagnostics();
            try
            {
                // Item resources go out before the base class publishes the item. An exception
                // from either step becomes an Error diagnostic plus a log entry, rather than
                // propagating.
                _resourceWriter.AddResources(diagnostics, item);
                diagnostics.Add(base.PublishWorkItemCore(item));
            }catch(Exception ex)
            {
                diagnostics.Add(mpnDiagnosticType.Error, ex.Message, GetDiagnosticContextFromWorkItem(item), MethodBase.GetCurrentMethod().Name, ex);
                _logger.Error(ex.Message);
            }
            return diagnostics;
        }

        protected override mpnDiagnostics EndPublishCore()
        {
            mpnDiagnostics diagnostics = new mpnDiagnostics();
            // The resource writer is finished before the exporter completes, and both sets of
            // diagnostics are merged.
            _resourceWriter.EndPublish(diagnostics);

            diagnostics.Add(base.Exporter.Complete());
            return diagnostics;
        }
    }
}
