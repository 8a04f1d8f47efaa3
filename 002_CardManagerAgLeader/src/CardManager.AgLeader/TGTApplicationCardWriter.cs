/*
 * Writes AgLeader TGT target rasters one work item at a time. Each item resets the exporter,
 * registers its field, and adds an Rx per prescription with one attribute per usable product. It
 * then runs the exporter and links each product to the output of its Rx. BeginPublish initializes
 * the exporter and EndPublish completes it. Errors while publishing an item become diagnostics
 * instead of exceptions.
 */
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.Resource.Data;
using TorraNor.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;

namespace TorraNor.LandeFen.CardManagers.AgLeader
{
    /// <summary>
    /// Writes the prescriptions of each work item as AgLeader PF3000 target rasters: one .tgt per product, by the TGTCardExporter.
    /// </summary>
    public class TGTApplicationCardWriter : mpnCardWriter
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The same key is passed to the base writer and reported as WriterKey in the capabilities.
        /// </summary>
        private static readonly Guid _key = new Guid("B00A0E93-1E5A-424A-9190-3A468DECC091");

        public TGTApplicationCardWriter(string outputPath, mpnVRAWriterConfiguration configuration, mpnResourceDataSet resourceDataSet, mpnProductDataSet productDataSet, mpnCardManager manager)
            : base(_key, new TGTCardExporter(outputPath), configuration, resourceDataSet, productDataSet, manager)
        {
        }

        /// <summary>
        /// A new capabilities object is built on each get.
        /// </summary>
        protected override mpnCardWriterCapabilities CapabilitiesCore
        {
            get
            {
                return new mpnCardWriterCapabilities
                {
                    WriterKey = _key,
                    WriterName = "AgLeader TGT",
                    ManagerKey = CardManager.Key,
                    ManagerName = CardManager.Name,
                    RasterizationRequirement = mpnCardWriterRasterizationRequirement.Required,
                    // the exporter writes 30 ft cells
                    DefaultCellSizeInMeters = 9.144,
                    MinimumCellSizeInMeters = 9.144,
                    MaximumCellSizeInMeters = double.MaxValue,
                    SupportsSetupCard = false,
                    SupportsRxCard = true,
                    SupportsControllerUnits = false,
                };
            }
        }

        protected override mpnDiagnostics BeginPublishCore()
        {
            // This is reinitialized for each work item as well, so nothing carries over from one
            // item to the next.
            return Exporter.Initialize(false);
        }

        protected override mpnDiagnostics PublishWorkItemCore(mpnVRAWorkItem item)
        {
            var diagnostics = new mpnDiagnostics();
            try
            {
                // A crop zone domain resolves to its parent field. Any domain that is neither a
                // crop zone nor a field leaves fieldRow null, and the throw below turns it into an
                // Error diagnostic.
                var domain = ResourceDataSet.FindDomainRow(item.DomainKey);
                var cropZoneRow = domain as mpnResourceDataSet.CropZoneRow;
                var fieldRow = cropZoneRow?.FieldRow ?? domain as mpnResourceDataSet.FieldRow;
                if (fieldRow == null)
                    throw new ApplicationException("Field is missing.");
                var farmRow = fieldRow.FarmRow;
                // A work order without a task key leaves Rx.TaskKey null.
                var taskRow = item.WorkOrder.TaskKey.HasValue ? ResourceDataSet.Task.FindByTaskKey(item.WorkOrder.TaskKey.Value) : null;
                // A crop zone's name is built from its field's name and its own name by the
                // ProductName rule. A plain field keeps its own name.
                var fieldName = cropZoneRow == null ? fieldRow.Name : BuildFieldName(FieldNameRule.ProductName, fieldRow.Name, cropZoneRow.Name);

                // a work item is written on its own
                Exporter.Initialize(false);
                // The crop zone's boundary is preferred, then the field's; both may be null.
                var field = Exporter.Export.GetOrAddField(new Field(domain, fieldName, cropZoneRow?.Boundary?.Geometry ?? fieldRow.Boundary?.Geometry), new Farm(farmRow), new Grower(farmRow.BusinessRow));

                // Products are paired with their Rx so that, after Execute, each can be given the
                // file written for it.
                var written = new List<Tuple<mpnVRAPrescribedProduct, Rx>>();
                // Prescriptions without a source feature set are skipped entirely.
                foreach (var prescription in item.Prescriptions.Where(p => p.SrcFeatureSet != null))
                {
                    var rx = new Rx { Name = prescription.LayerName, Field = field, FieldKey = field.Key, TaskKey = taskRow?.TaskKey, SourceFeatureSet = prescription.SrcFeatureSet };
                    foreach (var product in prescription.Products)
                    {
                        var productRow = GetProductsRowFromPrescribedProduct(product);
                        // A null layer attribute is looked up as the empty key. The product is
                        // skipped when either its column or its product row is not found.
                        var column = prescription.SrcFeatureSet.Attributes[product.LayerAttribute ?? string.Empty];
                        if (productRow == null || column == null)
                            continue;

                        if (string.IsNullOrEmpty(column.Unit))
                            diagnostics.Add(mpnDiagnosticType.Warning, $"Product '{product.Name}' has no rate unit: its target raster is written with unit code 0", GetDiagnosticContextFromWorkItem(item), nameof(PublishWorkItemCore));

                        // Only a null column unit falls back to the product's application rate
                        // unit. An empty unit is kept as it is.
                        var attribute = new RxAttribute(product, new Product(productRow), column.Unit ?? productRow.AppRateUnit);
                        // without a file name template the exporter names the file Grower-Farm-Field-Product
                        if (Configuration.FileNameTemplate != null)
                            attribute.DesiredFileName = BuildRxFilename(ResourceDataSet, product, farmRow.BusinessRow, farmRow, fieldRow, cropZoneRow, taskRow);
                        rx.Attributes.Add(attribute);
                        written.Add(Tuple.Create(product, rx));
                    }
                    // The Rx is queued even if none of its products were usable.
                    Exporter.Export.Prescriptions.Add(rx);
                }

                // Execute writes the files; its diagnostics are merged with the warnings gathered
                // above.
                diagnostics.Add(Exporter.Execute());

                foreach (var productRx in written)
                {
                    // All products of one prescription share an Rx, so each gets that Rx's last
                    // output. If the Rx wrote nothing, the product gets null.
                    var output = productRx.Item2.Outputs.LastOrDefault();
                    productRx.Item1.DstFeatureSet = output;
                    productRx.Item1.WriterStats = new mpnVRAWriterStats(1.0, output, productRx.Item1.LayerAttribute);
                }
            }
            catch (Exception ex)
            {
                // Products handled before the exception are left without an output or writer
                // stats.
                diagnostics.Add(mpnDiagnosticType.Error, ex.Message, GetDiagnosticContextFromWorkItem(item), nameof(PublishWorkItemCore), ex);
                _logger.Error(ex.Message, ex);
            }
            return diagnostics;
        }

        protected override mpnDiagnostics EndPublishCore()
        {
            return Exporter.Complete();
        }
    }
}
