/*
 * Adapts a VRA work item to the exporter's model and runs the exporter to write prescription
 * cards. PublishWorkItemCore resolves the item's domain to a crop zone or a field and builds
 * grower, farm, field and task objects. It registers these, plus one Rx per prescription, with the
 * exporter's Export, then calls Execute and copies each attribute's output feature set back into
 * the work item as writer statistics. The exporter is created once in the constructor and is
 * shared by every published item. The capabilities advertise prescription cards only, and resource
 * publishing returns just an informational diagnostic.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.GIS.Data;
using TorraNor.Geometry;
using TorraNor.Resource.Data;
using TorraNor.Resource.Interfaces;
using TorraNor.Resource.Interfaces.Domains;
using TorraNor.Utilities;

namespace TorraNor.LandeFen.CardManagers.Kinze
{
    public class KinzeCardWriter : mpnCardWriter
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// A fixed writer key, passed to the base class and also reported as WriterKey in the
        /// capabilities, so both give the same identity.
        /// </summary>
        private static readonly Guid _key = new Guid("C3311A90-E7EE-4AC1-B18B-133353E20957");
        /// <summary>
        /// Creates its own exporter from the output path alone, so that exporter starts with a new
        /// Export.
        /// </summary>
        public KinzeCardWriter(string outputPath, mpnVRAWriterConfiguration configuration, mpnResourceDataSet resourceDataSet, mpnProductDataSet productDataSet, mpnCardManager manager)
            : base(_key, new KinzeCardExporter(outputPath), configuration, resourceDataSet, productDataSet, manager)
        {
        }

        protected override mpnCardWriterCapabilities CapabilitiesCore
        {
            get
            {
                // Cell sizes are in metres: the default is 0.5 × 18.288 = 9.144 m, the minimum is
                // 0.5 × 10.0 = 5 m, and there is no upper bound.
                var capabilities = new mpnCardWriterCapabilities
                {
                    SupportsSetupCard = false,
                    SupportsRxCard = true,
                    WriterName = "Kinze Blue Vantage",
                    WriterKey = _key,
                    RasterizationRequirement = mpnCardWriterRasterizationRequirement.None,
                    SupportsControllerUnits = false,
                    DefaultCellSizeInMeters = 0.5 * 18.288,
                    MinimumCellSizeInMeters = 0.5 * 10.0,
                    MaximumCellSizeInMeters = double.MaxValue,
                    ManagerKey = CardManager.Key,
                    ManagerName = CardManager.Name,
                };

                // Each template is offered as a choice; the same field combinations appear once
                // joined by backslashes and once by underscores.
                var supportedFileNameTemplates = new List<string>
                {
                    "%ShortName%",
                    "%ProductName%",
                    "%FieldID%\\%ProductID%",
                    "%FieldID%\\%CropID%\\%ProductID%",
                    "%FarmID%\\%FieldID%",
                    "%FarmID%\\%FieldID%\\%ProductID%",
                    "%FarmID%\\%FieldID%\\%CropID%\\%ProductID%",
                    "%FieldName%\\%ProductName%",
                    "%FieldName%\\%CropName%\\%ProductName%",
                    "%FarmName%\\%FieldName%",
                    "%FarmName%\\%FieldName%\\%ProductName%",
                    "%FarmName%\\%FieldName%\\%CropName%\\%ProductName%",
                    "%FieldID%_%ProductID%",
                    "%FieldID%_%CropID%_%ProductID%",
                    "%FarmID%_%FieldID%",
                    "%FarmID%_%FieldID%_%ProductID%",
                    "%FarmID%_%FieldID%_%CropID%_%ProductID%",
                    "%FieldName%_%ProductName%",
                    "%FieldName%_%CropName%_%ProductName%",
                    "%FarmName%_%FieldName%",
                    "%FarmName%_%FieldName%_%ProductName%",
                    "%FarmName%_%FieldName%_%CropName%_%ProductName%",
                    "%FieldID%",
                    "%FieldName%"
                };
                capabilities.AvailableFileNameTemplates = supportedFileNameTemplates;

                return capabilities;
            }
        }

        protected override mpnDiagnostics PublishResourcesCore()
        {
            var diagnostics = new mpnDiagnostics();
            // Resources are never exported; the call always returns one informational diagnostic.
            diagnostics.Add(mpnDiagnosticType.Information, "Resource export is not supported on the Kinze Card Writer", string.Empty, string.Empty,84, nameof(PublishResourcesCore));
            return diagnostics;
        }

        protected override mpnDiagnostics PublishWorkItemCore(mpnVRAWorkItem item)
        {
            var diagnostics = new mpnDiagnostics();
            try
            {
                mpnResourceDataSet.TaskRow taskRow = null;
                // A work order without a TaskKey leaves taskRow null, and FieldTask is then built
                // from null.
                if (item.WorkOrder.TaskKey != null)
                    taskRow = ResourceDataSet.Task.FindByTaskKey(item.WorkOrder.TaskKey.Value);

                // This should either be a crop zone or field
                var domain = ResourceDataSet.CropZone.FindByCropZoneKey(item.DomainKey) as ImpnDomain;
                // The crop zone table is tried first; the field table is searched only when no
                // crop zone has that key.
                if (domain == null)
                    domain = ResourceDataSet.Field.FindByFieldKey(item.DomainKey);

                mpnResourceDataSet.CropZoneRow cropZoneRow = null;
                mpnResourceDataSet.FieldRow fieldRow = null;
                mpnResourceDataSet.FarmRow farmFieldQuery = null;
                mpnResourceDataSet.BusinessRow grower = null;
                // Parents are walked up from the domain: a crop zone's parent is its field, then
                // its farm, then its business, while a field starts one level higher. Any other
                // resource type leaves every row null and fails at the field check.
                if (domain != null)
                {
                    if (domain.ResourceType == mpnResourceType.CropZone)
                    {
                        cropZoneRow = domain as mpnResourceDataSet.CropZoneRow;
                        fieldRow = domain.Parent as mpnResourceDataSet.FieldRow;
                        farmFieldQuery = domain.Parent.Parent as mpnResourceDataSet.FarmRow;
                        grower = domain.Parent.Parent.Parent as mpnResourceDataSet.BusinessRow;
                    }

                    if (domain.ResourceType == mpnResourceType.Field)
                    {
                        fieldRow = domain as mpnResourceDataSet.FieldRow;
                        farmFieldQuery = domain.Parent as mpnResourceDataSet.FarmRow;
                        grower = domain.Parent.Parent as mpnResourceDataSet.BusinessRow;
                    }
                }

                // Grower and farm are built even when their rows are null; only a missing field
                // stops the item, through an exception caught below.
                var configGrower = new Grower(grower);
                var farm = new Farm(farmFieldQuery);
                if (fieldRow == null)
                    throw new ApplicationException("Field is missing.");

                Field field;
                // A crop zone takes the field's name but its own boundary, falling back to the
                // field boundary when the zone has none.
                if (cropZoneRow != null)
                    field = new Field(cropZoneRow, fieldRow.Name, cropZoneRow.Boundary?.Geometry ?? fieldRow.Boundary?.Geometry);
                else
                    field = new Field(fieldRow, fieldRow.Name, fieldRow.Boundary?.Geometry);

                var task = new FieldTask(taskRow);

                // The Export is initialized with false before anything is added, and the local
                // field is replaced by what GetOrAddField returns, so each Rx refers to the
                // instance the Export holds.
                Exporter.Initialize(false); // work order should be self sufficient
                field = Exporter.Export.GetOrAddField(field, farm, configGrower);
                Exporter.Export.AddTask(task);

                foreach (var vraRx in item.Prescriptions)
                {
                    var rx = new TorraNor.LandeFen.CardManager.Exporter.Rx();
                    rx.Field = field;
                    rx.SourceFeatureSet = vraRx.SrcFeatureSet;
                    rx.Task = task;
                    foreach (var vraProduct in vraRx.Products)
                    {
                        Crop crop = null;
                        mpnResourceDataSet.CropRow cropRow = null;
                        var productRow = GetProductsRowFromPrescribedProduct(vraProduct);
                        // The crop is looked up only when the product row has a CropKey. A crop
                        // already in the catalog with the same key is reused, otherwise a new one
                        // is added, so several products can share one crop object.
                        if (!productRow.IsCropKeyNull())
                            cropRow = ResourceDataSet.Crop.FindByCropKey(productRow.CropKey);

                        if (cropRow != null)
                        {
                            crop = Exporter.Export.ResourceCatalog.Crops.FirstOrDefault(c => c.Key == cropRow.Key);
                            if (crop == null)
                            {
                                crop = new TorraNor.LandeFen.CardManager.Exporter.Crop(cropRow);
                                Exporter.Export.AddCrop(crop);
                            }
                        }

                        var product = new TorraNor.LandeFen.CardManager.Exporter.Product(productRow, crop);
                        Exporter.Export.AddProduct(product);

                        // The product row's application rate unit is passed as text together with
                        // the prescribed product.
                        var attr = new RxAttribute(vraProduct, product, productRow.AppRateUnit.ToString());
                        rx.Attributes.Add(attr);

                        // The full path is stored as DesiredFileName; the exporter adds .kml and
                        // leaves a rooted path as it is.
                        var fileName = BuildRxFilename(ResourceDataSet, vraProduct, grower, farmFieldQuery, fieldRow, cropZoneRow, taskRow);
                        string desiredFilename = Path.Combine(OutputPath, fileName);
                        attr.DesiredFileName = desiredFilename;
                    }

                    Exporter.Export.Prescriptions.Add(rx);
                }

                // If there is no crop, we should add it manually so that the above logic can create the zone and product associations.
                if (!Exporter.Export.ResourceCatalog.Crops.Any() && item.CropName.IsNotNullOrEmpty())
                {
                    // A crop is added only when no product produced one and the item names a crop.
                    // It is keyed by the item's crop key or a new GUID, and every product then
                    // gets it as SeedCrop, which the exporter writes out as the crop name.
                    Exporter.Export.AddCrop(new Crop { Name = item.CropName, Key = item.CropKey ?? Guid.NewGuid() });
                    Exporter.Export.ResourceCatalog.Products.ForEach(p => p.SeedCrop = Exporter.Export.ResourceCatalog.Crops.First());
                }

                // Execute writes the files, and its diagnostics are merged into this result.
                var diag = Exporter.Execute();


                diagnostics.Add(diag);

                // Results are mapped back by matching each prescription's source feature set
                // reference, and each product's layer attribute against the attribute id used when
                // the Rx was built.
                foreach (var vraRx in item.Prescriptions)
                {
                    var rx = Exporter.Export.Prescriptions.FirstOrDefault(rxx => rxx.SourceFeatureSet == vraRx.SrcFeatureSet);
                    foreach (var rxProduct in vraRx.Products)
                    {
                        var attr = rx.Attributes.FirstOrDefault(a => a.AttributeId == rxProduct.LayerAttribute);
                        // The stats get a factor of 1.0 and the attribute's output feature set;
                        // the ?. tolerates an attribute whose AttributeOutput is null.
                        rxProduct.WriterStats = new mpnVRAWriterStats(1.0, attr.AttributeOutput?.OutputFeatureSet, rxProduct.LayerAttribute);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the item is turned into an error diagnostic and logged, and
                // nothing is rethrown, so callers must check the returned diagnostics.
                diagnostics.Add(mpnDiagnosticType.Error, ex.Message, GetDiagnosticContextFromWorkItem(item), nameof(PublishWorkItemCore), ex, 210, nameof(PublishWorkItemCore));
                _logger.Error(ex.Message);
            }
            return diagnostics;
        }
    }
}
