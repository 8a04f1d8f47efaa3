/*
 * Writes resource data and variable-rate work items into a setup and prescription card through a
 * typed exporter, following the base writer's publish lifecycle. BeginPublishCore creates the
 * output directory and resets the per-session name factories and operator flag.
 * PublishResourcesCore or PublishWorkItemCore then fill the exporter with growers, farms, fields,
 * products, guidance patterns, operators and prescriptions, and EndPublishCore asks the exporter
 * to complete the output. Growers, farms, fields, products and prescriptions are registered with
 * Exporter.Export and then passed to the matching Create method on _cnhExporter, while guidance
 * patterns and operators go straight into the card's setup collections. Later steps look up what
 * earlier ones registered, so products precede prescriptions and domains precede guidance, and
 * exceptions in the resource and work-item steps become diagnostics instead of propagating.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.FieldOps;
using TorraNor.Geometry;
using TorraNor.GIS.Data;
using TorraNor.GIS.GuidancePatterns;
using TorraNor.Resource.Data;
using TorraNor.Resource.Interfaces;
using TorraNor.Resource.Interfaces.Domains;
using TorraNor.Utilities;
using TorraNor.Utilities.Strings;

using CNHVoyager2;

using log4net;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
    /// <summary>
    /// The mpnCardWriter implementation for CNH Voyager 2.
    /// </summary>
    public class Vyg2CardWriter : mpnCardWriter, IDisposable
    {
        /// <summary>
        /// Logger named after this class; it records the messages of exceptions caught in
        /// PublishResourcesCore and PublishWorkItemCore.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Tracks guidance names within one publish session; BeginPublishCore recreates it with a
        /// length of 18, which matches the truncation in GetSafeName.
        /// </summary>
        private mpnUniqueNameFactory _uniqueGuidanceNameFactory;
        /// <summary>
        /// Tracks operator names separately from guidance names, and is also recreated for each
        /// publish session.
        /// </summary>
        private mpnUniqueNameFactory _uniqueOperatorNameFactory;
        /// <summary>
        /// Set on the first AddOperators call so operators are written only once per session, even
        /// though every work item calls AddOperators; BeginPublishCore resets it.
        /// </summary>
        private bool _operatorsAdded;

        /// <summary>
        /// Typed reference to the base class's Exporter, needed for the format-specific Create
        /// methods, CNHFields and Card.
        /// </summary>
        private readonly Vyg2CardExporter _cnhExporter;

        /// <summary>
        /// Fixed writer identity passed to the base constructor and reported as WriterKey in the
        /// capabilities.
        /// </summary>
        private static readonly Guid _key = new Guid("20fc560c-2aaa-4c9a-93fa-02f8aedfd528");

        /// <summary>
        /// Constructs a new instance of this class.
        /// </summary>
        /// <param name="outputPath">The desired file system path for writing the output.</param>
        /// <param name="configuration">The writer configuration settings for this mpnCardWriter instance.</param>
        /// <param name="resourceDataSet">The resource collection containing source data to be written.</param>
        /// <param name="productDataSet">The product library used in processing source prescription data.</param>
        public Vyg2CardWriter(string outputPath, mpnVRAWriterConfiguration configuration, mpnResourceDataSet resourceDataSet, mpnProductDataSet productDataSet, mpnCardManager manager)
            : base(_key, new Vyg2CardExporter(outputPath, null), configuration, resourceDataSet, productDataSet, manager)
        {
            // The base stores the exporter built in the constructor call as Exporter; the cast
            // recovers its concrete type, so both references point at the same object.
            _cnhExporter = (Exporter as Vyg2CardExporter);
        }

        public void Dispose()
        {
            Dispose(true);
            // Managed cleanup has already run, so the runtime is told not to finalize this
            // instance.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path does anything, detaching the card from the exporter; a call with
        /// false leaves everything as it is.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_cnhExporter != null)
                {
                    _cnhExporter.Card = null;
                }
            }
        }

        /// <summary>
        /// Gets the capabilities of a card writer.
        /// </summary>
        protected override mpnCardWriterCapabilities CapabilitiesCore
        {
            get
            {
                // Built fresh on each read. It reports true rasters only, a minimum cell size of
                // 7.62 m with no upper bound, and 9.144 m as the default that AddRx falls back to
                // when the configuration gives no positive cell size.
                return new mpnCardWriterCapabilities
                {
                    WriterKey = Key,
                    WriterName = "CNH Voyager 2",

                    ManagerKey = CardManager.Key,
                    ManagerName = CardManager.Name,

                    RasterizationRequirement = mpnCardWriterRasterizationRequirement.TrueRasterOnly,
                    DefaultCellSizeInMeters = 9.144,

                    SupportsSetupCard = true,
                    SupportsRxCard = true,
                    SupportsControllerUnits = false,

                    MinimumCellSizeInMeters = 7.62,
                    MaximumCellSizeInMeters = double.MaxValue,
                    SupportsVarietyLocator = true
                };
            }
        }


        protected override mpnDiagnostics BeginPublishCore()
        {
            // CreateDirectory does nothing when the directory already exists, so publishing again
            // to the same path is allowed.
            System.IO.Directory.CreateDirectory(OutputPath);

            // New factories for every session, so name uniqueness is tracked per publish and not
            // across publishes.
            _uniqueGuidanceNameFactory = new mpnUniqueNameFactory(18);
            _uniqueOperatorNameFactory = new mpnUniqueNameFactory(18);
            _operatorsAdded = false;

            // The exporter's initialization diagnostics become the result of this step.
            return Exporter.Initialize(false);
        }

        protected override mpnDiagnostics PublishResourcesCore()
        {
            var diagnostics = new mpnDiagnostics();
            try
            {
                // The bitwise test lets several resource types be requested at once; operators are
                // written only when the Operator flag is among them.
                if ((Configuration.ExportResourceTypes & mpnVRAExportResourceTypes.Operator) == mpnVRAExportResourceTypes.Operator)
                {
                    AddOperators();
                }
                // The product library is written whatever the flags are; AddProducts applies the
                // per-type flags itself.
                AddProducts();

                if ((Configuration.ExportResourceTypes & mpnVRAExportResourceTypes.Domain) == mpnVRAExportResourceTypes.Domain)
                {
                    // Domains and guidance share the Domain flag. Guidance is written only into
                    // entries found in _cnhExporter.CNHFields, so it runs after AddDomains, which
                    // creates the fields.
                    AddDomains(diagnostics);
                    AddGuidancePatterns();
                }

            }
            catch (Exception ex)
            {
                // An exception skips the remaining steps. Anything already added stays in the
                // exporter, and the error is returned as a diagnostic.
                diagnostics.Add(mpnDiagnosticType.Error, ex.Message, "CNH Card Writer", "PublishResourcesCore", ex, 93, "PublishResourcesCore");
                _logger.Error(ex.Message);
            }

            return diagnostics;
        }

        protected override mpnDiagnostics PublishWorkItemCore(mpnVRAWorkItem item)
        {
            var diagnostics = new mpnDiagnostics();
            try
            {
                // Add Products first
                foreach (var rx in item.Prescriptions)
                {
                    // Products are added first so that AddRx finds them in the catalog by key
                    // instead of building unregistered copies.
                    AddProducts(rx.Products);
                }

                // Only the work item's own domain and its ancestors are added, and their card
                // names are stored on the item.
                AddDomains(diagnostics, item);
                // Guidance for this domain only; it needs the field entry that AddDomains has just
                // created.
                AddGuidancePatterns(item.DomainKey);

                foreach (var rx in item.Prescriptions)
                {
                    // Each prescription reads its field and boundary from the catalog by
                    // DomainKey, so it must follow AddDomains.
                    AddRx(rx, item.DomainKey, diagnostics);
                }

                // Called for every work item, but operators are written only once per session
                // because of _operatorsAdded.
                if ((Configuration.ExportResourceTypes & mpnVRAExportResourceTypes.Operator) == mpnVRAExportResourceTypes.Operator)
                {
                    AddOperators();
                }
            }
            catch (Exception ex)
            {
                // The context is taken from the work item, so the diagnostic shows which item
                // failed.
                diagnostics.Add(mpnDiagnosticType.Error, ex.Message, GetDiagnosticContextFromWorkItem(item), "PublishWorkItemCore", ex, 123, "PublishWorkItemCore");
                _logger.Error(ex.Message);
            }

            return diagnostics;
        }

        protected override mpnDiagnostics EndPublishCore()
        {
            // The exporter's completion diagnostics are returned as the result of the publish.
            return Exporter.Complete();
        }

        private void AddDomains(mpnDiagnostics diagnostics, mpnVRAWorkItem item = null)
        {
            // With a work item, only that item's domain branch is published; without one, every
            // exportable grower, farm and field is walked.
            if (item != null)
            {
                mpnResourceDataSet.BusinessRow businessRow = null;
                mpnResourceDataSet.FarmRow farmRow = null;
                mpnResourceDataSet.FieldRow fieldRow = null;

                // DomainKey may name a crop zone or a field, so the crop zone table is tried first
                // and the field table second; when neither matches, nothing is added.
                var domain = ResourceDataSet.CropZone.FindByCropZoneKey(item.DomainKey) as ImpnDomain;
                if (domain == null)
                {
                    domain = ResourceDataSet.Field.FindByFieldKey(item.DomainKey) as ImpnDomain;
                }

                if (domain is ImpnField)
                {
                    // A field's parent is its farm and its grandparent is the business, which is
                    // exported as the grower.
                    businessRow = (domain.Parent.Parent as mpnResourceDataSet.BusinessRow);
                    farmRow = (domain.Parent as mpnResourceDataSet.FarmRow);
                    fieldRow = (domain as mpnResourceDataSet.FieldRow);

                    var grower = AddGrower(diagnostics, businessRow, item);
                    var farm = AddFarm(diagnostics, farmRow, grower, item);
                    AddField(diagnostics, fieldRow, farm, grower, item);
                }
                else if (domain is ImpnCropZone)
                {
                    // A crop zone sits one level deeper, so each ancestor lookup needs one more
                    // Parent.
                    businessRow = (domain.Parent.Parent.Parent as mpnResourceDataSet.BusinessRow);
                    farmRow = (domain.Parent.Parent as mpnResourceDataSet.FarmRow);
                    fieldRow = (domain.Parent as mpnResourceDataSet.FieldRow);

                    var grower = AddGrower(diagnostics, businessRow, item);
                    var farm = AddFarm(diagnostics, farmRow, grower, item);
                    // The crop zone itself becomes the exported field and is named under the
                    // default FieldOnly rule.
                    AddField(diagnostics, domain as ImpnDomainRow, farm, grower, item);
                }
            }
            else
            {
                //Find and Publish only exportable growers
                foreach (mpnResourceDataSet.BusinessRow businessRow in ResourceDataSet.Business.Rows)
                {
                    // A rejected grower skips all of its farms and fields, and a rejected farm
                    // skips all of its fields.
                    if (IsGrowerExportable(businessRow))
                    {
                        var grower = AddGrower(diagnostics, businessRow, item);

                        //Find and Publish only exportable farms
                        foreach (var farmRow in businessRow.GetFarmRows())
                        {
                            if (IsFarmExportable(farmRow))
                            {
                                var farm = AddFarm(diagnostics, farmRow, grower, item);

                                foreach (var fieldRow in farmRow.GetFieldRows())
                                {
                                    //All crops (single or multiple)
                                    var cropZones = fieldRow.GetFilteredCropZones(Configuration.CropKeyFilter, Configuration.CommodityKeyFilter);

                                    // Example: three matching crop zones write the field plus
                                    // three FieldDashCrop entries, one crop zone writes only that
                                    // zone under its FieldOnly name, and none writes just the
                                    // field.
                                    if (Configuration.PublishFieldRule == mpnVRAWriterConfiguration.FieldPublicationRule.OnlyWithoutMultipleCrops)
                                    {
                                        if (cropZones.Any())
                                        {
                                            if (cropZones.Count() == 1)
                                            {
                                                AddField(diagnostics, cropZones.First(), farm, grower, item);
                                            }
                                            else
                                            {
                                                // Mutiple Crop Field - Publish a Field entry and a set of Crop entries
                                                AddField(diagnostics, fieldRow, farm, grower, item);
                                                foreach (var cropZone in cropZones)
                                                {
                                                    AddField(diagnostics, cropZone, farm, grower, item, FieldNameRule.FieldDashCrop);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // No crop zones pass the filters, so the field itself is published
                                            AddField(diagnostics, fieldRow, farm, grower, item);
                                        }
                                    }
                                    else if (Configuration.PublishFieldRule == mpnVRAWriterConfiguration.FieldPublicationRule.OnlyWithoutSingleCrop)
                                    {
                                        // Only the field is written, whatever crop zones it has.
                                        AddField(diagnostics, fieldRow, farm, grower, item);
                                    }
                                    else if (Configuration.PublishFieldRule == mpnVRAWriterConfiguration.FieldPublicationRule.WithAndWithoutMultipleCrops)
                                    {
                                        // Writes one entry per matching crop zone, named by crop
                                        // only; a field with no matching crop zones writes
                                        // nothing.
                                        foreach (var cropZone in cropZones)
                                        {
                                            AddField(diagnostics, cropZone, farm, grower, item, FieldNameRule.CropOnly);
                                        }
                                    }
                                    else
                                    {
                                        // An unknown rule is reported once for each field and does
                                        // not stop the loop.
                                        diagnostics.Add(mpnDiagnosticType.Error, $"The PublishFieldRule's value is unrecognized {Configuration.PublishFieldRule}", "", 240, "AddDomains");
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private Grower AddGrower(mpnDiagnostics diagnostics, mpnResourceDataSet.BusinessRow growerRow, mpnVRAWorkItem item)
        {
            // The object returned by the get-or-add call is used from here on, because it may be
            // an entry already in the catalog rather than the new Grower.
            var grower = Exporter.Export.GetOrAddGrower(new Grower(growerRow));
            // CreateGrower returns the name written to the card, and the work item keeps it.
            var growerName = _cnhExporter.CreateGrower(grower);
            if (item != null)
            {
                item.GrowerName = growerName; //initial name (may be modified if non-unique)
            }
            return grower;
        }

        private Farm AddFarm(mpnDiagnostics diagnostics, mpnResourceDataSet.FarmRow farmRow, Grower grower, mpnVRAWorkItem item)
        {
            // The farm is registered against its grower, and the name from CreateFarm is recorded
            // on the item in the same way as the grower's name.
            var farm = Exporter.Export.GetOrAddFarm(new Farm(farmRow), grower);
            var farmName = _cnhExporter.CreateFarm(farm, grower);
            if (item != null)
            {
                item.FarmName = farmName; //initial name (may be modified if non-unique)
            }
            return farm;
        }

        private Field AddField(mpnDiagnostics diagnostics, ImpnDomainRow domain, Farm farm, Grower grower, mpnVRAWorkItem item, FieldNameRule fieldNameRule = FieldNameRule.FieldOnly)
        {
            Field field = null;

            // The Key and the name should  match the'ish  -- the description won't nec, but the key will be the  same...
            // meaning  jumping back and forth between products yields the same setup set...yeah...
            string fieldName = string.Empty;

            mpnResourceDataSet.FieldRow parentFieldRow = null;

            // A field row keeps its own name; when it has no boundary, the null-conditional passes
            // a null geometry.
            if (domain is mpnResourceDataSet.FieldRow)
            {
                parentFieldRow = domain as mpnResourceDataSet.FieldRow;
                fieldName = parentFieldRow.Name;
                field = new Field(parentFieldRow, fieldName, domain.Boundary?.Geometry);
            }
            else
            {
                mpnGeometry geometry = null;
                // A crop zone without a parent has no field to name it under, so nothing is
                // exported and null is returned.
                if (domain.Parent == null)
                {
                    return null;
                }

                if (domain.Boundary != null)
                {
                    geometry = domain.Boundary.Geometry;
                }

                // A crop zone without its own boundary uses its parent field's boundary.
                if (geometry == null && domain.Parent.Boundary != null)
                {
                    geometry = domain.Parent.Boundary.Geometry;
                }

                parentFieldRow = domain.Parent as mpnResourceDataSet.FieldRow;
                var cropZone = domain as mpnResourceDataSet.CropZoneRow;
                // BuildFieldName joins the field and crop zone names according to the rule;
                // AddDomains passes CropOnly or FieldDashCrop, and every other caller gets
                // FieldOnly.
                fieldName = BuildFieldName(fieldNameRule, parentFieldRow.Name, cropZone.Name);

                // The crop zone row, not its field, is the source of this Field.
                field = new Field(cropZone, fieldName, geometry as mpnRegion);

                // For a Multi Crop field this will create a setup field and not repeat the crop  setup jobs
                field = Exporter.Export.GetOrAddField(field, farm, grower);
            }
            field = Exporter.Export.GetOrAddField(field, farm, grower);
            // CreateField returns the name written to the card and may add diagnostics.
            var cnhField = _cnhExporter.CreateField(diagnostics, field, farm);

            if (item != null)
            {
                item.FieldName = cnhField; //initial name (may be modified if non-unique)
            }

            // A variety layer is processed for a field with exactly one crop zone, using that
            // zone, or for a crop zone itself; a field with zero or several crop zones gets none.
            if ((domain is mpnResourceDataSet.FieldRow) && (domain as mpnResourceDataSet.FieldRow).GetCropZoneRows().Length == 1)
            {
                ProcessVarietyLocator((domain as mpnResourceDataSet.FieldRow).GetCropZoneRows()[0], diagnostics);
            }
            else if (domain is mpnResourceDataSet.CropZoneRow)
            {
                ProcessVarietyLocator(domain as mpnResourceDataSet.CropZoneRow, diagnostics);
            }

            return field;
        }

        private void AddProducts(mpnVRAPrescribedProducts rxProducts = null)
        {
            // With prescribed products, only those are written, each with its crop; with no
            // argument, the whole library is filtered by the configured resource types.
            if (rxProducts != null)
            {
                foreach (var rxProduct in rxProducts)
                {
                    // A prescribed product that resolves to no library row is skipped.
                    var product = GetProductsRowFromPrescribedProduct(rxProduct);
                    if (product != null)
                    {
                        TorraNor.LandeFen.CardManager.Exporter.Crop productCrop = null;

                        //no filtered version of a product run can be exported without a crop
                        if (!product.IsCropKeyNull())
                        {
                            mpnResourceDataSet.CropRow cropRow = ResourceDataSet.Crop.FindByCropKey(product.CropKey);

                            if (cropRow != null)
                            {
                                // A crop already in the catalog with the same key is reused, so
                                // repeated products add no duplicate crops.
                                productCrop = Exporter.Export.ResourceCatalog.Crops.FirstOrDefault(c => c.Key == cropRow.Key);

                                if (productCrop == null)
                                {
                                    productCrop = new TorraNor.LandeFen.CardManager.Exporter.Crop(cropRow);
                                    Exporter.Export.AddCrop(productCrop);
                                }
                            }
                        }

                        // productCrop stays null when the product has no crop key or when the key
                        // is not found in the crop table.
                        var p = new Product(product, productCrop);
                        Exporter.Export.AddProduct(p);
                    }
                }

                // Called once, after every product in this batch has been registered.
                _cnhExporter.CreateProducts();
            }
            else //Complete library
            {
                foreach (var product in ProductDataSet.Products.Rows.Cast<mpnProductDataSet.ProductsRow>())
                {
                    // Arbitrary products are never exported from the library; a product without a
                    // category row is not skipped by this test.
                    if (product.ProductCategoriesRow != null && product.ProductCategoriesRow.ProductType == (byte)ProductType.ArbitraryProduct)
                        continue;
                    // Because && binds tighter than ||, there are three alternatives: an
                    // applicant-type product with the Applicant flag, a planter-type product with
                    // the Planter flag, or any product left after the arbitrary test when the
                    // Fertilizer flag is set.
                    if ((Configuration.ExportResourceTypes & mpnVRAExportResourceTypes.Applicant) == mpnVRAExportResourceTypes.Applicant && product.ProductCategoriesRow != null && product.ProductCategoriesRow.ProductType == (byte)ProductType.Applicant ||
                        (Configuration.ExportResourceTypes & mpnVRAExportResourceTypes.Planter) == mpnVRAExportResourceTypes.Planter && product.ProductCategoriesRow != null && product.ProductCategoriesRow.ProductType == (byte)ProductType.Planter ||
                        (Configuration.ExportResourceTypes & mpnVRAExportResourceTypes.Fertilizer) == mpnVRAExportResourceTypes.Fertilizer)
                    {
                        // Library products are exported without a crop.
                        var p = new Product(product, null);
                        Exporter.Export.AddProduct(p);
                    }
                }

                // Each static mix receives the catalog's full product list and the lot members of
                // its default lot, so this loop runs after every library product has been added.
                foreach (var product in Exporter.Export.ResourceCatalog.Products.Where(p => p.ProductType == ProductType.ProductMixStatic))
                {
                    var mixProductRow = product.SourceObject as mpnProductDataSet.ProductsRow;
                    product.SetProductMixData(Exporter.Export.ResourceCatalog.Products, ProductDataSet.ProductLotMembers.Where(item => item.ParentProductLotKey == mixProductRow.DefaultProductLot.ProductLotKey));
                }

                _cnhExporter.CreateProducts();
            }
        }

        private void AddOperators()
        {
            if (_operatorsAdded)
            {
                return;
            }
            _operatorsAdded = true;

            // Operators go straight into the card's setup collection, not through Exporter.Export.
            var cnhOperators = this._cnhExporter.Card.SetupOperatorCollection;
            ICNHV2SetupOperator cnhOperator = null;

            foreach (mpnResourceDataSet.EntityRoleActorRow row in ResourceDataSet.EntityRoleActor.Rows)
            {
                // Only actors with the Operator role and a non-empty display name are written;
                // names are cut to 18 characters and passed through the operator factory.
                if (row.RoleKey == mpnResourceDataSet.RoleKeys.Operator && row.EntityRow.SafeDisplayName.IsNotNullOrEmpty())
                {
                    // cnhOperator is passed by ref and named right after the call, so the call is
                    // relied on to set it to the new entry.
                    cnhOperators.NewSetupOperator(ref cnhOperator);
                    cnhOperator.Name = GetSafeName(row.EntityRow.SafeDisplayName, _uniqueOperatorNameFactory);
                }
            }
        }

        private void AddRx(mpnVRAPrescription vraRx, Guid domainKey, mpnDiagnostics diagnostics)
        {
            // A prescription without a source feature set is skipped and reports nothing.
            if (vraRx.SrcFeatureSet != null)
            {
                mpnGISFeatureSet featureSet = null;

                // The source is re-gridded when it is not a surface, when the configuration forces
                // it, or when its cell size falls outside the writer's bounds; otherwise it is
                // used as it is.
                if (!(vraRx.SrcFeatureSet is mpnGISSurfaceFeatureSet) || Configuration.ShouldReSurfaceRasterRxs || IsSurfaceCellSizeOutOfBounds(vraRx.SrcFeatureSet as mpnGISSurfaceFeatureSet))
                {
                    // Example: a CellSizeMeters of 0 gives the 9.144 m default, and a value of 12
                    // gives a 12 m grid.
                    double cellsize = Configuration.CellSizeMeters > 0 ? Configuration.CellSizeMeters : Capabilities.DefaultCellSizeInMeters;
                    // The grid covers the field boundary registered in the catalog, so AddDomains
                    // must already have added this domain.
                    mpnGISSurfaceFeatureSet surface = new mpnGISCartesianSurfaceFeatureSet(Exporter.Export.ResourceCatalog.GetFieldByKey(domainKey).BoundaryGeometry, cellsize);
                    // The source values are merged onto the empty grid within its constraint, and
                    // the result is also stored as the prescription's destination set.
                    new mpnGISSpatialMerger(surface.Constraint).Merge((mpnGISEditableFeatureSet)surface, vraRx.SrcFeatureSet);
                    vraRx.DstFeatureSet = surface;
                    featureSet = surface;
                }
                else
                {
                    featureSet = vraRx.SrcFeatureSet;
                }

                var rx = new Rx();
                rx.Field = Exporter.Export.ResourceCatalog.GetFieldByKey(domainKey);
                rx.SourceFeatureSet = featureSet;
                rx.Key = vraRx.Key;

                foreach (var vraAttribute in vraRx.Products)
                {
                    Product p = null;
                    var productRow = GetProductsRowFromPrescribedProduct(vraAttribute);

                    if (productRow != null)
                    {
                        // The catalog product registered by AddProducts is preferred. An
                        // unregistered product is built on the spot, and a product that does not
                        // resolve stays null.
                        p = Exporter.Export.ResourceCatalog.Products.FirstOrDefault(f => f.Key == productRow.ProductKey);
                        if (p == null)
                        {
                            p = new Product(productRow, null);
                        }
                    }

                    // The rate unit is read from the feature set actually exported, looked up by
                    // the prescribed product's layer attribute.
                    var attribute = new RxAttribute(vraAttribute, p, featureSet.Attributes[vraAttribute.LayerAttribute].Unit);
                    // The rates for lost GPS, for outside the field and the default rate are
                    // copied from the prescribed product.
                    attribute.LossOfGPSRate = vraAttribute.GPSLostRate;
                    attribute.OutOfFieldRate = vraAttribute.OutOfFieldRate;
                    attribute.DefaultRate = vraAttribute.DefaultRate;

                    rx.Attributes.Add(attribute);
                }

                // Registered in the catalog before CreateRx writes it to the card.
                Exporter.Export.Prescriptions.Add(rx);
                _cnhExporter.CreateRx(rx, diagnostics);
            }
        }

        private void ProcessVarietyLocator(mpnResourceDataSet.CropZoneRow cropZone, mpnDiagnostics diagnostics)
        {
            // Nothing happens unless variety layers are requested in the configuration.
            if (Configuration.ExportVarietyLayers)
            {
                try
                {
                    // A null layer means nothing is written for this crop zone.
                    var varietyLayer = CreateVarietyLayerForExport(cropZone, diagnostics);
                    if (varietyLayer != null)
                    {
                        _cnhExporter.CreateVarietyLocatorLayer(varietyLayer, diagnostics);
                    }
                }
                catch (Exception ex)
                {
                    // Failures are downgraded to warnings, so a bad variety layer does not stop
                    // the field from being exported.
                    diagnostics.Add(mpnDiagnosticType.Warning, "Variety layer not exported: " + ex.Message, cropZone.GetContext(), "", ex, 487, "ProcessVarietyLocator");
                }
            }
        }

        private void AddGuidancePatterns(Guid? domainKey = null)
        {
            if (domainKey != null)
            {
                // Uses the same lookup as AddDomains: the crop zone table first, then the field
                // table.
                var domain = ResourceDataSet.CropZone.FindByCropZoneKey(domainKey.Value) as ImpnDomain;
                if (domain == null)
                {
                    domain = ResourceDataSet.Field.FindByFieldKey(domainKey.Value) as ImpnDomain;
                }

                // This has a field that is associated with the crop based on the GUID.
                // If a field is exported without a crop, there is a Field object keyed to the Field
                // If a field is exported with only one crop, there is a Field object keyed to the crop
                // it should be safe to say that if cropzone is null, then only the field level patterns have been added

                if (domain is ImpnFieldRow)
                {
                    // Field-level export: the entry is keyed by the field, and patterns related to
                    // the field, its farm or its grower are added.
                    if (_cnhExporter.CNHFields.ContainsKey(domain.Key))
                    {
                        AddGuidancePatternsForDomainHierarchy(domain.Key, domain.Key, domain.Parent.Key, domain.Parent.Parent.Key);
                    }
                }
                else if (domain is ImpnCropZoneRow)
                {
                    // Walks the parent field's crop zones but acts only on the one that matches
                    // domainKey. Patterns are selected by the parent field, farm and grower keys,
                    // so a field's patterns also reach its crop zone entry.
                    foreach (var cropZone in ResourceDataSet.CropZone.Where(item => item.FieldKey == domain.Parent.Key))
                    {
                        if (domainKey == cropZone.CropZoneKey)
                        {
                            // Generally, multi crop fields seem to have a hybrid of field and crop zone guidance, this covers that. Even single crop fields...
                            if (_cnhExporter.CNHFields.ContainsKey(cropZone.CropZoneKey))
                            {
                                AddGuidancePatternsForDomainHierarchy(cropZone.CropZoneKey, domain.Parent.Key, domain.Parent.Parent.Key, domain.Parent.Parent.Parent.Key);
                            }
                        }
                    }
                }
            }
            else
            {
                //Publish all guidance patterns. But for the CNH we need to publish them in the fields' setups.
                // Need to determine which cnhFields a given guidancePatternRow applies to.
                foreach (var guidancePatternRow in ResourceDataSet.GuidancePattern)
                {
                    var cnhfieldKeys = new List<Guid>();

                    ImpnDomainRow domainRow = null;

                    // Try Crop Zone or Field level guidance patterns
                    domainRow = ResourceDataSet.Field.FindByFieldKey(guidancePatternRow.RelatedDomainKey) as ImpnDomainRow;
                    if (domainRow != null)
                    {
                        cnhfieldKeys.Add(guidancePatternRow.RelatedDomainKey);
                        foreach (var row in (((mpnResourceDataSet.FieldRow)domainRow).GetCropZoneRows()))
                        {
                            cnhfieldKeys.Add(row.Key);
                        }
                    }
                    else // Try farm level guidance pattern
                    {
                        // A farm-level pattern targets every field of the farm and each of their
                        // crop zones.
                        domainRow = ResourceDataSet.Farm.FindByFarmKey(guidancePatternRow.RelatedDomainKey) as ImpnDomainRow;
                        if (domainRow != null)
                        {
                            foreach (var row in ((mpnResourceDataSet.FarmRow)domainRow).GetFieldRows())
                            {
                                cnhfieldKeys.Add(row.Key);

                                foreach (var cropRow in row.GetCropZoneRows())
                                {
                                    cnhfieldKeys.Add(cropRow.Key);
                                }
                            }
                        }
                        else // Try grower level guidance pattern
                        {
                            // A grower-level pattern does the same for every farm of the business.
                            // A pattern whose related key is in none of the three tables collects
                            // no keys and is skipped.
                            domainRow = ResourceDataSet.Business.FindByBusinessKey(guidancePatternRow.RelatedDomainKey) as ImpnDomainRow;
                            if (domainRow != null)
                            {
                                foreach (var farmRow in (((mpnResourceDataSet.BusinessRow)domainRow).GetFarmRows()))
                                {
                                    foreach (var fieldRow in farmRow.GetFieldRows())
                                    {
                                        cnhfieldKeys.Add(fieldRow.Key);

                                        foreach (var cropRow in fieldRow.GetCropZoneRows())
                                        {
                                            cnhfieldKeys.Add(cropRow.Key);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    foreach (var cnhFieldKey in cnhfieldKeys)
                    {
                        // Keys with no entry in CNHFields are ignored, so only fields and crop
                        // zones that were actually published receive the pattern.
                        if (_cnhExporter.CNHFields.ContainsKey(cnhFieldKey))
                        {
                            var cnhField = _cnhExporter.CNHFields[cnhFieldKey];
                            var cnhGuidanceCollection = cnhField.SetupGuidanceCollection;
                            AddGuidancePatternForField(cnhGuidanceCollection, cnhField, guidancePatternRow);
                        }
                    }
                }
            }
        }

        private void AddGuidancePatternsForDomainHierarchy(Guid cnhFieldKey, Guid fieldKey, Guid farmKey, Guid growerKey)
        {
            // The indexer expects cnhFieldKey to be present; both callers check ContainsKey first.
            var cnhField = _cnhExporter.CNHFields[cnhFieldKey];
            var cnhGuidanceCollection = cnhField.SetupGuidanceCollection;

            // A pattern is added once per call even if it matches more than one of the three keys,
            // because all three are tested in one predicate.
            foreach (var guidancePatternRow in ResourceDataSet.GuidancePattern.Where(row => (row.RelatedDomainKey == fieldKey) || (row.RelatedDomainKey == farmKey) || (row.RelatedDomainKey == growerKey)))
            {
                AddGuidancePatternForField(cnhGuidanceCollection, cnhField, guidancePatternRow);
            }
        }

        private void AddGuidancePatternForField(ICNHV2SetupGuidanceColl cnhGuidanceLines, ICNHV2SetupField cnhField, mpnResourceDataSet.GuidancePatternRow guidancePatternRow)
        {
            // The entry is created before the pattern type is known. It starts as a line and is
            // given another swath type below where needed.
            var cnhGuidanceLine = cnhGuidanceLines.NewSetupGuidance();
            cnhGuidanceLine.SwathType = CNHV2SwathType.eLine;
            cnhGuidanceLine.Name = GetSafeName(guidancePatternRow.Name, _uniqueGuidanceNameFactory);
            // Each guidance entry forms its own swath group, identified by its own SUID.
            cnhGuidanceLine.SwathGroup = cnhGuidanceLine.SUID;

            var cnhPoints = cnhGuidanceLine.SpatialPointCollection;
            // The pattern's geometry is stored as XML in Details and parsed here.
            var guidancePattern = mpnGuidancePattern.FromXml(guidancePatternRow.Details);
            if (guidancePattern.GuidancePatternType == mpnGuidancePatternType.Pivot)
            {
                var pivotLine = guidancePattern as mpnPivotGuidancePattern;
                // A pivot is written as a circle: its radius plus the three points from
                // GetDefiningThreePoints.
                mpnPoint[] pts = (guidancePattern as mpnPivotGuidancePattern).GetDefiningThreePoints();

                cnhGuidanceLine.SwathType = CNHV2SwathType.eCircle;
                cnhGuidanceLine.CircleRadius = pivotLine.Radius;

                ICNHV2SpatialPoint cnhPoint = null;
                foreach (var point in pts)
                {
                    cnhPoints.NewPoint(point.Latitude, point.Longitude, out cnhPoint);
                }
            }
            else
            {
                mpnLineString guidanceLine = null;
                // AB and A-plus patterns become lines, while curves and spirals keep their own
                // types; any other type leaves guidanceLine null.
                switch (guidancePattern.GuidancePatternType)
                {
                    case mpnGuidancePatternType.AB:
                        cnhGuidanceLine.SwathType = CNHV2SwathType.eLine;
                        guidanceLine = (guidancePattern as mpnABGuidancePattern).GetABLine();
                        break;

                    case mpnGuidancePatternType.APlus:
                        cnhGuidanceLine.SwathType = CNHV2SwathType.eLine;
                        guidanceLine = (guidancePattern as mpnAPlusGuidancePattern).GetAPlusLine();
                        break;

                    case mpnGuidancePatternType.Curve:
                        cnhGuidanceLine.SwathType = CNHV2SwathType.eCurve;
                        guidanceLine = (guidancePattern as mpnCurveGuidancePattern).Curve;
                        break;

                    case mpnGuidancePatternType.Spiral:
                        cnhGuidanceLine.SwathType = CNHV2SwathType.eSpiral;
                        guidanceLine = (guidancePattern as mpnSpiralGuidancePattern).Spiral;
                        break;
                }

                // Without a line, the entry stays as created: a named line with no points.
                if (guidanceLine != null)
                {
                    ICNHV2SpatialPoint cnhPoint = null;
                    foreach (var point in guidanceLine)
                    {
                        // Points are copied in order as latitude and longitude; the out parameter
                        // is not read afterwards.
                        cnhPoints.NewPoint(point.Latitude, point.Longitude, out cnhPoint);
                    }
                }
            }
        }

        protected static string GetSafeName(string name, mpnUniqueNameFactory factory)
        {
            // Keeps at most the first 18 characters: "ABCDEFGHIJKLMNOPQRSTUV" (22) becomes
            // "ABCDEFGHIJKLMNOPQR", and shorter names are left unchanged.
            string retVal = name.Substring(0, name.Length > 18 ? 18 : name.Length);

            // With a null factory, the truncated name is returned without the factory step.
            if (factory != null)
            {
                retVal = factory.GetUniqueName(retVal);
            }

            return retVal;
        }
    }
}
