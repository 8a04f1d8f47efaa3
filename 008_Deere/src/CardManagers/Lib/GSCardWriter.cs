/*
 * Builds a GreenStar card by filling the GSCardExporter's export request and then writing it. The
 * base class calls the publishing overrides: begin (empty request with boundaries on), resources,
 * each work item, then end, which executes the request. Fields, crops and products are all placed
 * in the one shared Exporter.Export. AddField and AddProduct look an entry up before adding it, so
 * a field or product that both the resources and work items reach is looked up rather than added
 * again.
 */
using System;
using System.Linq;
using System.Reflection;
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.Resource.Data;
using TorraNor.Utilities;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    /// <summary>
    /// Writes a GreenStar 2 or 3 card through the GSCardExporter: the resources (growers, farms, fields with their boundaries,
    /// crops with their varieties, products and tasks) and each work item's prescriptions are gathered into the export request,
    /// which is written when publishing ends.
    /// </summary>
    public class GSCardWriter : mpnCardWriter
    {
        #region  Members

        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The same key is given to the base and reported as WriterKey in the capabilities, so the
        /// two always agree.
        /// </summary>
        private static readonly Guid _key = new Guid("0C5E5C2B-6D0F-4C39-9E6B-6F0F3E2A9D41");

        #endregion  Members

        #region  Construction

        /// <summary>
        /// The GreenStar version goes both to the exporter and to GreenStarVersion, which names the
        /// writer, for example "Deere GS3" for version 3.
        /// </summary>
        public GSCardWriter(string outputPath, mpnVRAWriterConfiguration configuration, mpnResourceDataSet resourceDataSet, mpnProductDataSet productDataSet, int greenStarVersion, mpnCardManager manager)
            : base(_key, new GSCardExporter(greenStarVersion, outputPath), outputPath, configuration, resourceDataSet, productDataSet, manager)
        {
            GreenStarVersion = greenStarVersion;
        }

        #endregion  Construction

        #region  Properties

        public int GreenStarVersion { get; }

        /// <summary>
        /// The cast holds because the constructor hands the base a new GSCardExporter as its
        /// exporter.
        /// </summary>
        private GSCardExporter GSExporter => (GSCardExporter)Exporter;

        protected override mpnCardWriterCapabilities CapabilitiesCore
        {
            get
            {
                return new mpnCardWriterCapabilities
                {
                    WriterKey = _key,
                    WriterName = "Deere GS" + GreenStarVersion,
                    ManagerKey = CardManager.Key,
                    ManagerName = CardManager.Name,
                    SupportsSetupCard = true,
                    SupportsRxCard = true,
                    SupportsVarietyLocator = true,
                    SupportsControllerUnits = true,
                    RasterizationRequirement = mpnCardWriterRasterizationRequirement.Required,
                    DefaultCellSizeInMeters = 9.144,  // 30 feet by 30 feet
                    MinimumCellSizeInMeters = 0.1,
                    MaximumCellSizeInMeters = double.MaxValue,
                };
            }
        }

        #endregion  Properties

        #region  Publishing

        /// <summary>Starts an empty export request; the boundaries of the fields are written to the card.</summary>
        protected override mpnDiagnostics BeginPublishCore()
        {
            // The flag is set before Initialize creates the request.
            GSExporter.ExportBoundaries = true;
            return Exporter.Initialize(false);
        }

        /// <summary>Adds the growers, farms and fields, the crops, products and tasks, and the fields' variety layers to the request.</summary>
        protected override mpnDiagnostics PublishResourcesCore()
        {
            var diagnostics = new mpnDiagnostics();
            Export export = Exporter.Export;

            if (Configuration.ExportResourceTypes.HasFlag(mpnVRAExportResourceTypes.Domains))
            {
                foreach (mpnResourceDataSet.FieldRow field in ResourceDataSet.Field)
                {
                    var cropZones = ResourceDataSet.CropZone.Where(c => c.FieldKey == field.Key).ToList();
                    // A field is added once under its own name when the rule is PublishFields or
                    // it has no crop zones. Otherwise each crop zone becomes its own entry, so a
                    // field with two zones yields two entries and no entry for the bare field.
                    if (Configuration.PublishFieldRule == mpnVRAWriterConfiguration.FieldPublicationRule.PublishFields || cropZones.Count == 0)
                    {
                        AddField(field, null);
                    }
                    else
                    {
                        foreach (mpnResourceDataSet.CropZoneRow cropZone in cropZones)
                        {
                            AddField(field, cropZone);
                        }
                    }
                }
            }

            if (Configuration.ExportResourceTypes.HasFlag(mpnVRAExportResourceTypes.Products))
            {
                // Every crop in the resources is added, not only those that products reference.
                ResourceDataSet.Crop.ForEach(c => export.AddCrop(new Crop(c)));
                foreach (mpnProductDataSet.ProductsRow product in ProductDataSet.Products)
                {
                    AddProduct(product);
                }
            }

            // Tasks are added whatever ExportResourceTypes holds.
            ResourceDataSet.Task.ForEach(t => export.AddTask(new FieldTask(t)));

            if (Configuration.ExportVarietyLayers)
            {
                foreach (mpnResourceDataSet.CropZoneRow cropZone in ResourceDataSet.CropZone)
                {
                    VarietyLayer layer = this.CreateVarietyLayerForExport(cropZone, diagnostics);
                    // A layer is dropped when it could not be built or has no field.
                    if (layer != null && layer.Field != null)
                    {
                        export.VarietyLayers.Add(layer);
                    }
                }
            }

            return diagnostics;
        }

        /// <summary>Adds the work item's field (or crop zone) and its prescriptions, a rate column per product, to the request.</summary>
        protected override mpnDiagnostics PublishWorkItemCore(mpnVRAWorkItem item)
        {
            var diagnostics = new mpnDiagnostics();
            var domain = ResourceDataSet.FindDomainRow(item.DomainKey);
            var cropZone = domain as mpnResourceDataSet.CropZoneRow;
            // The domain key may name a crop zone or a field. A crop zone resolves to its parent
            // field, while a key of any other row type, or an unknown key, leaves field null.
            mpnResourceDataSet.FieldRow field = cropZone?.FieldRow ?? domain as mpnResourceDataSet.FieldRow;
            if (field == null)
            {
                diagnostics.Add(_logger, mpnDiagnosticType.Error, "The field of the work item could not be found; it was not written", GetDiagnosticContextFromWorkItem(item));
                return diagnostics;
            }

            Field exportField = AddField(field, cropZone);
            // Prescriptions without a source feature set are skipped without a diagnostic.
            foreach (mpnVRAPrescription prescription in item.Prescriptions.Where(p => p.SrcFeatureSet != null))
            {
                var rx = new Rx
                {
                    Name = prescription.LayerName,
                    Field = exportField,
                    FieldKey = exportField.Key,
                    TaskKey = item.WorkOrder.TaskKey,
                    SourceFeatureSet = prescription.SrcFeatureSet,
                };
                foreach (mpnVRAPrescribedProduct prescribedProduct in prescription.Products)
                {
                    mpnProductDataSet.ProductsRow row = GetProductsRowFromPrescribedProduct(prescribedProduct);
                    // A product is left out with a warning when it has no product row or when the
                    // feature set lacks its rate attribute. A null attribute is tested as an empty
                    // name.
                    if (row == null || !prescription.SrcFeatureSet.Attributes.Contains(prescribedProduct.LayerAttribute ?? string.Empty))
                    {
                        diagnostics.Add(_logger, mpnDiagnosticType.Warning, $"Product '{prescribedProduct.Name}' has no rates in the prescription; it was not written", prescription.LayerName);
                        continue;
                    }
                    // AddProduct places the product in the catalog if needed and returns the
                    // catalog's instance. The rate unit comes from the product row's application
                    // rate unit.
                    rx.Attributes.Add(new RxAttribute(prescribedProduct, AddProduct(row), row.AppRateUnit));
                }
                // An Rx is added even when every one of its products was skipped, leaving it with
                // no attributes.
                Exporter.Export.Prescriptions.Add(rx);
            }

            return diagnostics;
        }

        /// <summary>Writes the request: the setup stream and a field stream for each field with prescriptions or a variety locator.</summary>
        protected override mpnDiagnostics EndPublishCore()
        {
            // The diagnostics from Complete are appended to those from Execute. Complete runs even
            // when Execute reported errors.
            mpnDiagnostics diagnostics = Exporter.Execute();
            diagnostics.Add(Exporter.Complete());
            return diagnostics;
        }

        #endregion  Publishing

        #region  Helpers

        private Field AddField(mpnResourceDataSet.FieldRow field, mpnResourceDataSet.CropZoneRow cropZone)
        {
            // A crop zone entry is named from the field and zone names by the ProductName rule. A
            // field entry keeps the field's name.
            string name = cropZone == null ? field.Name : BuildFieldName(FieldNameRule.ProductName, field.Name, cropZone.Name);
            // The crop zone's boundary wins, then the field's. When neither has one, the boundary
            // is null.
            var boundary = cropZone?.Boundary?.Geometry ?? field.Boundary?.Geometry;
            // The crop zone row is used as the domain when present. The farm and grower come from
            // the field's farm row and that farm's business row, so either being missing fails
            // here.
            return Exporter.Export.GetOrAddField(new Field((TorraNor.Resource.Interfaces.Domains.ImpnDomainRow)cropZone ?? field, name, boundary), new Farm(field.FarmRow), new Grower(field.FarmRow.BusinessRow));
        }

        /// <summary>The request's product of the row, added (with the crop of a seed) the first time.</summary>
        private Product AddProduct(mpnProductDataSet.ProductsRow row)
        {
            Export export = Exporter.Export;
            // The product is matched by ProductKey, so repeated calls for the same row return the
            // first product added.
            Product product = export.ResourceCatalog.Products.FirstOrDefault(p => p.Key == row.ProductKey);
            if (product == null)
            {
                mpnResourceDataSet.CropRow cropRow = ResourceDataSet.Crop.FindByCropKey(row.CropKey);
                if (cropRow != null)
                {
                    // The crop is added before the product is built, so the lookup below can find
                    // it.
                    export.AddCrop(new Crop(cropRow));
                }
                // When no catalog crop has the row's crop key, the product is built with a null
                // crop.
                product = new Product(row, export.ResourceCatalog.Crops.FirstOrDefault(c => c.Key == row.CropKey));
                export.AddProduct(product);
            }
            return product;
        }

        #endregion  Helpers
    }
}
