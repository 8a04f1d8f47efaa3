/*
 * Exports farm resource data into a Versa card image through a VersaCardExporter. The exported
 * data covers growers, farms, fields or crop zones, products, operators, guidance patterns,
 * prescriptions and variety locator layers. BeginPublishCore initializes the exporter, and
 * EndPublishCore picks the monitor compatibility type before completing it. Between them,
 * PublishResourcesCore exports the whole data set as the configuration filters it, while
 * PublishWorkItemCore exports only what one work item needs. Each Add helper first registers an
 * object in the shared Exporter.Export catalog and then has _versaExporter create the card object.
 * Later steps find earlier results by key, so fields must exist before guidance patterns and
 * variety locators, and products before prescriptions.
 */
using AgLeader.VersaComponent;
using AgLeader.VersaComponent.BaseTypes;
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.Geometry;
using TorraNor.GIS.Data;
using TorraNor.GIS.GuidancePatterns;
using TorraNor.GIS.SurfaceGenerator;
using TorraNor.Resource.Data;
using TorraNor.Resource.Interfaces;
using TorraNor.Resource.Interfaces.Domains;
using TorraNor.Utilities;
using TorraNor.Utilities.Strings;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;

namespace TorraNor.LandeFen.CardManagers.AgLeaderVersatile
{
    /// <summary>
    /// MEF exports this class under the mpnCardWriter contract, so a composition container can
    /// discover and create it as one of the available card writers.
    /// </summary>
    [Export(typeof(mpnCardWriter))]
    public class CardWriter : mpnCardWriter, IDisposable
    {
        #region Const and Read Only
        /// <summary>
        /// Key of the single configurable property. CapabilitiesCore publishes it under this name
        /// and EndPublishCore reads Configuration.Properties with the same key, so both places stay
        /// tied to this one constant.
        /// </summary>
        private static readonly string FirmwareProperty = "Firmware Version";
        /// <summary>
        /// Fixed writer key passed to the base constructor; CapabilitiesCore reports it back as
        /// WriterKey through the Key property.
        /// </summary>
        private static readonly Guid _key = new Guid("E43E7003-C37A-4D80-B9FE-03E90C14B28A");
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        #region Backing Fields
        /// <summary>
        /// Typed reference to the exporter, used for every card-specific call: creating growers,
        /// farms, fields, products and prescriptions, looking up card fields, and reaching the card
        /// itself.
        /// </summary>
        private readonly VersaCardExporter _versaExporter;
        /// <summary>
        /// Holds strings built by GetGuidanceFieldKey (pattern key followed by card field object
        /// id). It keeps one guidance pattern from being written twice to the same card field
        /// across all calls during the writer's lifetime.
        /// </summary>
        private readonly HashSet<string> _exportedFieldGuidancePatterns;
        /// <summary>
        /// One factory shared by every AddOperators call, so truncated operator names stay unique
        /// across the whole export rather than only within one call.
        /// </summary>
        private readonly mpnUniqueNameFactory _uniqueOperatorNameFactory;
        /// <summary>
        /// Set by AddOperators. It lets PublishWorkItemCore add operators on the first work item
        /// only, or not at all if PublishResourcesCore already ran AddOperators.
        /// </summary>
        private bool _operatorsExported;
        #endregion

        #region Constructors
        /// <summary>
        /// Creates a new VersaCardExporter for the output path and hands it to the base class,
        /// which stores it together with the configuration, data sets and manager used by all the
        /// publish methods.
        /// </summary>
        public CardWriter(string outputPath, mpnVRAWriterConfiguration configuration, mpnResourceDataSet resourceDataSet, mpnProductDataSet productDataSet, mpnCardManager manager)
            : base(_key, new VersaCardExporter(outputPath), configuration, resourceDataSet, productDataSet, manager)
        {
            _exportedFieldGuidancePatterns = new HashSet<string>();
            // The exporter given to the base constructor is read back through Exporter and cast,
            // so card-specific members can be used without casting again at each call.
            _versaExporter = Exporter as VersaCardExporter;
            _uniqueOperatorNameFactory = new mpnUniqueNameFactory();
        }
        #endregion

        #region Base Class Overrides
        /// <summary>
        /// Capabilities are rebuilt on each read. AddRx and AddVarietyLocatorLayer fall back to
        /// DefaultCellSizeInMeters whenever the configured cell size is zero or negative. The
        /// firmware property is the only writer property offered.
        /// </summary>
        protected override mpnCardWriterCapabilities CapabilitiesCore
        {
            get
            {
                var capabilities = new mpnCardWriterCapabilities()
                {
                    WriterKey = Key,
                    WriterName = "AgLeader Versa",
                    ManagerKey = CardManager.Key,
                    ManagerName = CardManager.Name,
                    RasterizationRequirement = mpnCardWriterRasterizationRequirement.SourceOnly,
                    DefaultCellSizeInMeters = 9.144,
                    MinimumCellSizeInMeters = 0.1,
                    MaximumCellSizeInMeters = double.MaxValue,
                    SupportsControllerUnits = false,
                    SupportsSetupCard = true,
                    SupportsRxCard = true,
                    SupportsVarietyLocator = true,
                };

                // The property does not allow free-form input (CanFreeForm is false), so the value
                // should be one of the listed strings. EndPublishCore still maps any other value
                // to Integra_V1.
                var property = new mpnCardWriterProperty();
                property.Name = FirmwareProperty;
                property.CanFreeForm = false;
                property.Visible = true;
                property.PropertyScope = mpnVRAWriterPropertyScopes.Receiver | mpnVRAWriterPropertyScopes.Card;

                // These strings must match the case labels in EndPublishCore exactly; a value
                // added here without a matching case falls to the Integra_V1 default.
                property.Values.Add("Integra_V1");
                property.Values.Add("Integra_V2");
                property.Values.Add("Integra_V3");
                property.Values.Add("Integra_V4");
                property.Values.Add("Integra_V5");
                property.Values.Add("Integra_V6");

                property.Values.Add("InCommand_V1");
                property.Values.Add("InCommand_V2");

                capabilities.Properties.Add(property);

                return capabilities;
            }
        }

        /// <summary>
        /// Starting a publish only initializes the exporter; its diagnostics are returned
        /// unchanged.
        /// </summary>
        protected override mpnDiagnostics BeginPublishCore()
        {
            return Exporter.Initialize();
        }

        /// <summary>
        /// Exports the whole data set. Domains are added before guidance patterns because
        /// AddGuidancePatterns attaches patterns only to card fields that GetVersaField can already
        /// find. An exception stops the remaining steps. It is recorded as an error diagnostic and
        /// logged, so the caller gets diagnostics rather than a throw.
        /// </summary>
        protected override mpnDiagnostics PublishResourcesCore()
        {
            var diag = new mpnDiagnostics();

            try
            {
                // Products are exported whatever the Fields and Operators flags say; AddProducts
                // applies the Chemicals, Fertilizers and Seeds flags itself.
                AddProducts(diag);

                if (Configuration.ExportResourceTypes.HasFlag(mpnVRAExportResourceTypes.Fields))
                {
                    AddDomains(diag);
                    AddGuidancePatterns(diag);
                }

                if (Configuration.ExportResourceTypes.HasFlag(mpnVRAExportResourceTypes.Operators))
                {
                    // AddOperators sets _operatorsExported, so later work items will not add the
                    // operators again.
                    AddOperators(diag);
                }
            }
            catch (Exception exception)
            {
                diag.Add(mpnDiagnosticType.Error, exception.Message, "Versa Card Writer", "PublishResourcesCore", exception);

                _logger.Error(exception.Message);
            }

            return diag;
        }

        /// <summary>
        /// Exports one work item. Products named in every prescription go first, so AddRx can find
        /// them in the catalog. Then come the domain chain for the item's domain, that domain's
        /// guidance patterns, and one Rx per prescription. An exception stops the rest and is
        /// reported with the item's context.
        /// </summary>
        protected override mpnDiagnostics PublishWorkItemCore(mpnVRAWorkItem item)
        {
            var diag = new mpnDiagnostics();

            try
            {
                foreach (mpnVRAPrescription rx in item.Prescriptions)
                {
                    AddProducts(diag, rx.Products);
                }

                // Passing the item limits export to its own grower, farm and field chain, and
                // writes the card names chosen for them back onto the item.
                AddDomains(diag, item);
                AddGuidancePatterns(diag, item.DomainKey);

                foreach (mpnVRAPrescription rx in item.Prescriptions)
                {
                    AddRx(rx, item.DomainKey, diag);
                }

                // Operators are not tied to a work item, so they are added once for the whole
                // export, with the first work item that gets this far.
                if (!_operatorsExported)
                {
                    AddOperators(diag);
                }
            }
            catch (Exception e)
            {
                diag.Add(mpnDiagnosticType.Error, e.Message, GetDiagnosticContextFromWorkItem(item), "PublishWorkItemCore", e);

                _logger.Error(e.Message);
            }

            return diag;
        }

        /// <summary>
        /// The names do not line up one to one for the InCommand choices: InCommand_V1 maps to
        /// Settings24M2 and InCommand_V2 maps to InCommand. A missing property, a null value, or
        /// any unlisted string all end in Integra_V1.
        /// </summary>
        protected override mpnDiagnostics EndPublishCore()
        {
            // determine the monitor version property if it exists
            // and fallback to Integra V1
            AgLVMonitorCompatibilityType versionType = AgLVMonitorCompatibilityType.Integra_V1;
            if (Configuration.Properties[FirmwareProperty] != null && Configuration.Properties[FirmwareProperty].Value != null)
            {
                switch (Configuration.Properties[FirmwareProperty].Value)
                {
                    case "Integra_V1":
                        versionType = AgLVMonitorCompatibilityType.Integra_V1;
                        break;
                    case "Integra_V2":
                        versionType = AgLVMonitorCompatibilityType.Integra_V2;
                        break;
                    case "Integra_V3":
                        versionType = AgLVMonitorCompatibilityType.Integra_V3;
                        break;
                    case "Integra_V4":
                        versionType = AgLVMonitorCompatibilityType.Integra_V4;
                        break;
                    case "Integra_V5":
                        versionType = AgLVMonitorCompatibilityType.Integra_V5;
                        break;
                    case "Integra_V6":
                        versionType = AgLVMonitorCompatibilityType.Integra_V6;
                        break;
                    case "InCommand_V1":
                        versionType = AgLVMonitorCompatibilityType.Settings24M2;
                        break;
                    case "InCommand_V2":
                        versionType = AgLVMonitorCompatibilityType.InCommand;
                        break;
                    default:
                        versionType = AgLVMonitorCompatibilityType.Integra_V1;
                        break;
                }
            }

            _versaExporter.VersionType = versionType;


            return base.Exporter.Complete();
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// With an item, only the item's own chain is exported. Its domain key is looked up as a
        /// crop zone first, then as a field; a key matching neither exports nothing. For a crop
        /// zone, the crop zone row itself becomes the card field, so its boundary and a name built
        /// from the field and crop zone names are used. Without an item, every grower, farm and
        /// field passing the exportability checks is exported.
        /// </summary>
        private void AddDomains(mpnDiagnostics diagnostics, mpnVRAWorkItem item = null)
        {
            if (item != null)
            {
                mpnResourceDataSet.BusinessRow growerRow = null;
                mpnResourceDataSet.FarmRow farmRow = null;
                mpnResourceDataSet.FieldRow fieldRow = null;

                var domain = ResourceDataSet.CropZone.FindByCropZoneKey(item.DomainKey) as ImpnDomain ?? ResourceDataSet.Field.FindByFieldKey(item.DomainKey);
                if (domain is ImpnField)
                {
                    // A field's parent is its farm and its grandparent is the grower. Crop zones
                    // sit one level lower, hence the extra Parent below.
                    growerRow = domain.Parent.Parent as mpnResourceDataSet.BusinessRow;
                    farmRow = domain.Parent as mpnResourceDataSet.FarmRow;
                    fieldRow = domain as mpnResourceDataSet.FieldRow;

                    var grower = AddGrower(diagnostics, growerRow, item);
                    var farm = AddFarm(diagnostics, farmRow, grower, item);
                    AddField(diagnostics, fieldRow, farm, grower, item);
                }
                else if (domain is ImpnCropZone)
                {
                    growerRow = domain.Parent.Parent.Parent as mpnResourceDataSet.BusinessRow;
                    farmRow = domain.Parent.Parent as mpnResourceDataSet.FarmRow;
                    fieldRow = domain.Parent as mpnResourceDataSet.FieldRow;

                    var grower = AddGrower(diagnostics, growerRow, item);
                    var farm = AddFarm(diagnostics, farmRow, grower, item);
                    AddField(diagnostics, domain as mpnResourceDataSet.CropZoneRow, farm, grower, item);
                }
            }
            else
            {
                // Full export path: item is null here, so no names are written back.
                foreach (mpnResourceDataSet.BusinessRow growerRow in ResourceDataSet.Business.Rows)
                {
                    if (IsGrowerExportable(growerRow))
                    {
                        var grower = AddGrower(diagnostics, growerRow, item);

                        foreach (mpnResourceDataSet.FarmRow farmRow in growerRow.GetFarmRows())
                        {
                            if (IsFarmExportable(farmRow))
                            {
                                var farm = AddFarm(diagnostics, farmRow, grower, item);

                                foreach (mpnResourceDataSet.FieldRow fieldRow in farmRow.GetFieldRows())
                                    AddFilteredFields(diagnostics, fieldRow, farm, grower, item);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns one field into card fields by PublishFieldRule, using only crop zones that pass
        /// the crop and commodity filters. Default rule, worked through: zero crop zones gives the
        /// field alone, and one crop zone gives that crop zone alone under the primary naming rule.
        /// Three crop zones give the field plus three crop zones named with
        /// FieldNameWithCropZoneName. OnlyFields gives the field only. FieldsAndCropZones gives
        /// only crop zones, so nothing when the filter leaves none. Any other rule adds an error
        /// diagnostic.
        /// </summary>
        private void AddFilteredFields(mpnDiagnostics diagnostics, mpnResourceDataSet.FieldRow field, Farm farm, Grower grower, mpnVRAWorkItem item)
        {
            var cropzones = field.GetFilteredCropZones(Configuration.CropKeyFilter, Configuration.CommodityKeyFilter);

            if (Configuration.PublishFieldRule == mpnVRAWriterConfiguration.FieldPublicationRule.Default)
            {
                if (cropzones.Count() == 0)
                {
                    AddField(diagnostics, field, farm, grower, item);
                }
                else if (cropzones.Count() == 1)
                {
                    // The single crop zone stands in for its field, with the default PrimaryName
                    // rule passed to BuildFieldName.
                    AddField(diagnostics, cropzones.First(), farm, grower, item);
                }
                else
                {
                    AddField(diagnostics, field, farm, grower, item);
                    foreach (var cropzone in cropzones)
                    {
                        AddField(diagnostics, cropzone, farm, grower, item, mpnCardWriter.FieldNameRule.FieldNameWithCropZoneName);
                    }
                }
            }
            else if (Configuration.PublishFieldRule == mpnVRAWriterConfiguration.FieldPublicationRule.OnlyFields)
            {
                AddField(diagnostics, field, farm, grower, item);
            }
            else if (Configuration.PublishFieldRule == mpnVRAWriterConfiguration.FieldPublicationRule.FieldsAndCropZones)
            {
                foreach (var cropzone in cropzones)
                {
                    AddField(diagnostics, cropzone, farm, grower, item, mpnCardWriter.FieldNameRule.FieldNameWithFullCropZoneName);
                }
            }
            else
            {
                diagnostics.Add(mpnDiagnosticType.Error, string.Format("The PublishFieldRule's value is unrecognized {0}", Configuration.PublishFieldRule));
            }
        }

        /// <summary>
        /// The grower returned by GetOrAddGrower is the one used from here on, so later farms and
        /// fields are attached to the catalog's instance. CreateGrower returns the name written to
        /// the card, and that name is recorded on the item when there is one.
        /// </summary>
        private Grower AddGrower(mpnDiagnostics diagnostics, mpnResourceDataSet.BusinessRow growerRow, mpnVRAWorkItem item)
        {
            var grower = Exporter.Export.GetOrAddGrower(new Grower(growerRow));

            string name = _versaExporter.CreateGrower(grower, diagnostics);

            if (item != null)
                item.GrowerName = name;

            return grower;
        }

        /// <summary>
        /// Same pattern as AddGrower, one level down: the farm is registered under its grower
        /// before the card farm is created, and the card name is copied to the item.
        /// </summary>
        private Farm AddFarm(mpnDiagnostics diagnostics, mpnResourceDataSet.FarmRow farmRow, Grower grower, mpnVRAWorkItem item)
        {
            var farm = Exporter.Export.GetOrAddFarm(new Farm(farmRow), grower);
            string name = _versaExporter.CreateFarm(farm, grower, diagnostics);

            if (item != null)
                item.FarmName = name;

            return farm;
        }

        /// <summary>
        /// Takes either a field row or a crop zone row. A field uses its own name and boundary. A
        /// crop zone is named by BuildFieldName from the parent field name and the rule, or by its
        /// own name alone when the parent is not a field row. It uses its own boundary, falling
        /// back to the parent's.
        /// </summary>
        private Field AddField(mpnDiagnostics diagnostics, ImpnDomainRow domain, Farm farm, Grower grower, mpnVRAWorkItem item, mpnCardWriter.FieldNameRule fieldNameRule = mpnCardWriter.FieldNameRule.PrimaryName)
        {
            Field field = null;
            string name = string.Empty;
            mpnResourceDataSet.FieldRow parentFieldRow = null;

            if (domain is mpnResourceDataSet.FieldRow)
            {
                parentFieldRow = domain as mpnResourceDataSet.FieldRow;
                name = parentFieldRow.Name;
                field = new Field(parentFieldRow, name, parentFieldRow.Boundary.Geometry);
            }
            else
            {
                parentFieldRow = domain.Parent as mpnResourceDataSet.FieldRow;
                mpnResourceDataSet.CropZoneRow cropZoneRow = domain as mpnResourceDataSet.CropZoneRow;

                if (parentFieldRow != null)
                {
                    name = mpnCardWriter.BuildFieldName(fieldNameRule, parentFieldRow.Name, cropZoneRow.Name);
                }
                else
                {
                    name = cropZoneRow.Name;
                }

                mpnRegion boundary = null;

                if (domain.Boundary != null)
                {
                    boundary = domain.Boundary.Geometry;
                }

                // The fallback applies only when the crop zone has no boundary; if the parent has
                // none either, the field is created with a null boundary.
                if (boundary == null && domain.Parent.Boundary != null)
                {
                    boundary = domain.Parent.Boundary.Geometry;
                }

                field = new Field(cropZoneRow, name, boundary);
            }

            // As with growers and farms, the catalog's returned field is the one created on the
            // card and returned to the caller.
            field = Exporter.Export.GetOrAddField(field, farm, grower);
            string versaFieldName = _versaExporter.CreateField(diagnostics, field, farm);

            if (item != null)
                item.FieldName = versaFieldName;

            // Variety locators need a crop zone. A field with exactly one crop zone uses that crop
            // zone, and a crop zone uses itself. A field with zero or several crop zones, or a
            // crop zone whose parent is not a field row, gets none.
            if (parentFieldRow != null)
            {
                if (domain is mpnResourceDataSet.FieldRow && (domain as mpnResourceDataSet.FieldRow).GetCropZoneRows().Count() == 1)
                {
                    ProcessVarietyLocator((domain as mpnResourceDataSet.FieldRow).GetCropZoneRows()[0], diagnostics);
                }
                else if (domain is mpnResourceDataSet.CropZoneRow)
                {
                    ProcessVarietyLocator(domain as mpnResourceDataSet.CropZoneRow, diagnostics);
                }
            }
            return field;
        }

        /// <summary>
        /// With prescribed products, only those products are added, and then the card products are
        /// created. Without them, every product row is considered: Unknown types are skipped, and
        /// the rest must have their type's export flag set. Afterwards each Mix product already in
        /// the catalog receives its component data, and then the card products are created.
        /// </summary>
        private void AddProducts(mpnDiagnostics diagnostics, mpnVRAPrescribedProducts rxProducts = null)
        {
            if (rxProducts != null)
            {
                foreach (mpnVRAPrescribedProduct prescribedProduct in rxProducts)
                {
                    mpnProductDataSet.ProductsRow product = GetProductsRowFromPrescribedProduct(prescribedProduct);
                    AddProduct(product);
                }

                _versaExporter.CreateProducts(diagnostics);
            }
            else
            {
                foreach (mpnProductDataSet.ProductsRow productRow in ProductDataSet.Products.Rows)
                {
                    // Unknown products are skipped even when every type flag is set; only
                    // Chemical, Fertilizer and Seed rows can pass the check below.
                    if (productRow.ProductCategoriesRow.ProductType != (int)ProductType.Unknown)
                    {
                        if ((Configuration.ExportResourceTypes.HasFlag(mpnVRAExportResourceTypes.Chemicals) && productRow.ProductCategoriesRow.ProductType == (int)ProductType.Chemical) ||
                            (Configuration.ExportResourceTypes.HasFlag(mpnVRAExportResourceTypes.Fertilizers) && productRow.ProductCategoriesRow.ProductType == (int)ProductType.Fertilizer) ||
                            (Configuration.ExportResourceTypes.HasFlag(mpnVRAExportResourceTypes.Seeds) && productRow.ProductCategoriesRow.ProductType == (int)ProductType.Seed))
                        {
                            AddProduct(productRow);
                        }
                    }
                }

                foreach (Product mixProduct in Exporter.Export.ResourceCatalog.Products.Where(p => p.ProductType == ProductType.Mix))
                {
                    var mixProductRow = mixProduct.SourceObject as mpnProductDataSet.ProductsRow;
                    // Mix components come from the lot members whose parent lot is the mix row's
                    // default lot, resolved against the products already in the catalog.
                    mixProduct.SetProductMixData(Exporter.Export.ResourceCatalog.Products, ProductDataSet.ProductLotMembers.Where(item => item.ParentProductLotKey == mixProductRow.DefaultProductLot.ProductLotKey));

                }

                _versaExporter.CreateProducts(diagnostics);
            }
        }

        /// <summary>
        /// A null row is ignored. The product's crop is reused from the catalog by key, or created
        /// and added once, so several products of one crop share a single Crop. A missing crop key,
        /// or a key not found in the resource data set, leaves the product with a null crop.
        /// </summary>
        private void AddProduct(mpnProductDataSet.ProductsRow productRow)
        {
            if (productRow != null)
            {
                Crop newCrop = null;

                if (!productRow.IsCropKeyNull())
                {
                    var cropRow = ResourceDataSet.Crop.FindByCropKey(productRow.CropKey);

                    if (cropRow != null)
                    {
                        newCrop = Exporter.Export.ResourceCatalog.Crops.FirstOrDefault(c => c.Key == cropRow.Key);

                        if (newCrop == null)
                        {
                            newCrop = new Crop(cropRow);

                            Exporter.Export.AddCrop(newCrop);
                        }
                    }
                }

                Product newPdt = new Product(productRow, newCrop);

                Exporter.Export.AddProduct(newPdt);
            }
        }

        /// <summary>
        /// The flag is set before the loop, so an export with no operators, or with failing ones,
        /// still counts as done and is not retried. Only rows with the Operator role and a
        /// non-empty entity name are written. One failing operator becomes a warning and the loop
        /// continues.
        /// </summary>
        private void AddOperators(mpnDiagnostics diagnostics)
        {
            _operatorsExported = true;
            foreach (mpnResourceDataSet.EntityRoleActorRow entityRoleActor in ResourceDataSet.EntityRoleActor.Rows)
            {
                if (entityRoleActor.RoleKey == mpnResourceDataSet.RoleKeys.Operator && entityRoleActor.EntityRow.Name.IsNotNullOrEmpty())
                {
                    try
                    {
                        AgLVSetupObjMgmtPerson wOperator = new AgLVSetupObjMgmtPerson();

                        // Example: two operator names sharing their first 20 characters truncate
                        // to the same text; the shared factory then gives the second one a
                        // different name.
                        wOperator.Name = GetSafeName(entityRoleActor.EntityRow.Name, _uniqueOperatorNameFactory);

                        _versaExporter.Card.AddObject(wOperator, _versaExporter.ErrorList);
                    }
                    catch (Exception e)
                    {
                        diagnostics.Add(mpnDiagnosticType.Warning, "Unexpected Operator Error: " + e.Message, entityRoleActor.EntityRow.Name, string.Empty, e);
                    }
                }
            }
        }

        /// <summary>
        /// A prescription without a source feature set is skipped. The source is used directly only
        /// when it is already a surface, re-surfacing is not requested, and its cell size is in
        /// bounds. Otherwise it is merged onto a new cartesian grid over the field boundary, and
        /// the grid is stored back as the prescription's DstFeatureSet.
        /// </summary>
        private void AddRx(mpnVRAPrescription vraRx, Guid domainKey, mpnDiagnostics diagnostics)
        {
            if (vraRx.SrcFeatureSet != null)
            {
                mpnGISFeatureSet rxSurface = null;

                if ((!(vraRx.SrcFeatureSet is mpnGISSurfaceFeatureSet) || Configuration.ShouldReSurfaceRasterRxs || IsSurfaceCellSizeOutOfBounds(vraRx.SrcFeatureSet as mpnGISSurfaceFeatureSet)))
                {
                    // Example: CellSizeMeters of 0 or -1 gives the 9.144 default, and 5 gives 5.
                    double cellSizeUsed = Configuration.CellSizeMeters <= 0 ? Capabilities.DefaultCellSizeInMeters : Configuration.CellSizeMeters;

                    mpnGISSurfaceFeatureSet overlaySurfaceFeatures =
                         new mpnGISCartesianSurfaceFeatureSet(Exporter.Export.ResourceCatalog.GetFieldByKey(domainKey).BoundaryGeometry, cellSizeUsed);

                    mpnGISSpatialMerger merger = new mpnGISSpatialMerger(overlaySurfaceFeatures.Constraint);
                    merger.Merge(overlaySurfaceFeatures, vraRx.SrcFeatureSet);

                    vraRx.DstFeatureSet = overlaySurfaceFeatures;
                    rxSurface = overlaySurfaceFeatures;
                }
                else
                {
                    rxSurface = vraRx.SrcFeatureSet;
                }

                Rx rx = new Rx();
                rx.Field = Exporter.Export.ResourceCatalog.GetFieldByKey(domainKey);
                rx.SourceFeatureSet = rxSurface;
                rx.Key = vraRx.Key;

                // Each prescribed product that resolves to a product row becomes one rate
                // attribute. Products that do not resolve are left out of the Rx without a
                // diagnostic.
                foreach (mpnVRAPrescribedProduct prescribedProduct in vraRx.Products)
                {
                    Product pdt = null;
                    mpnProductDataSet.ProductsRow productRow = GetProductsRowFromPrescribedProduct(prescribedProduct);

                    if (productRow != null)
                    {
                        pdt = Exporter.Export.ResourceCatalog.Products.FirstOrDefault(p => p.Key == productRow.ProductKey);

                        // A product missing from the catalog gets a new Product with no crop. It
                        // is used only for this attribute and is not added to the catalog.
                        if (pdt == null)
                        {
                            pdt = new Product(productRow, null);
                        }

                        // LayerAttribute names the surface attribute that holds this product's
                        // rates; the attribute's unit is taken from that surface column.
                        RxAttribute attribute = new RxAttribute(prescribedProduct, pdt, rxSurface.Attributes[prescribedProduct.LayerAttribute].Unit);
                        attribute.LossOfGPSRate = prescribedProduct.GPSLostRate;
                        attribute.OutOfFieldRate = prescribedProduct.OutOfFieldRate;
                        attribute.DefaultRate = prescribedProduct.DefaultRate;
                        rx.Attributes.Add(attribute);
                    }
                }

                // The Rx is recorded in the export's prescription list and then written to the
                // card.
                Exporter.Export.Prescriptions.Add(rx);

                _versaExporter.CreateRx(rx, diagnostics);
            }
        }

        /// <summary>
        /// Does nothing unless ExportVarietyLayers is set. Any exception, whether from finding or
        /// exporting the layer, becomes a warning, so a bad variety layer never stops the field
        /// export that called this.
        /// </summary>
        private void ProcessVarietyLocator(mpnResourceDataSet.CropZoneRow cropZone, mpnDiagnostics diagnostics)
        {
            if (Configuration.ExportVarietyLayers)
            {
                try
                {
                    // retrieve the variety layer to return on, so we can make VarietyLocator
                    var varietyLayer = GetVarietyLayerForDomain(cropZone.Key, ResourceDataSet);

                    if (varietyLayer != null)
                        AddVarietyLocatorLayer(cropZone, varietyLayer, diagnostics);
                }
                catch (Exception exp)
                {
                    diagnostics.Add(mpnDiagnosticType.Warning, "Variety layer not exported: " + exp.Message, cropZone.GetContext(), "", exp);

                }
            }
        }

        /// <summary>
        /// Builds a planted-product reference grid for one crop zone. The crop zone must have a
        /// crop. The card field is looked up by crop zone key first, then by its field key. Each
        /// distinct Variety value in the layer is matched to a product of the same crop and then to
        /// a planted product already on the card. The layer is rasterized and each cell holds its
        /// matched product, or null.
        /// </summary>
        private void AddVarietyLocatorLayer(mpnResourceDataSet.CropZoneRow cropZone, mpnResourceDataSet.LayerRow layer, mpnDiagnostics diagnostics)
        {
            if (cropZone.CropRow == null)
            {
                diagnostics.Add(mpnDiagnosticType.Warning, "Versa: No crop is associated to crop zone for variety locator.", cropZone.GetContext());
                return;
            }

            // we must get the correct field because we make small version of fields for a cropzone that was in another field
            AgLVSetupObjMgmtField versaField = _versaExporter.GetVersaField(cropZone.Key);
            if (versaField == null)
                versaField = _versaExporter.GetVersaField(cropZone.FieldKey);

            if (versaField == null)
            {
                diagnostics.Add(_logger, mpnDiagnosticType.Error, "Versa: No matching field for variety locator has been exported to the card image.", cropZone.GetContext());
                return;
            }

            // make sure our products are exported
            HashSet<string> varieties = new HashSet<string>();
            foreach (var feature in layer.GISFeatureSet)
            {
                if (feature["Variety"] != null)
                    varieties.Add((string)feature["Variety"]);
            }
            Dictionary<string, AgLVIObjMgmtReferencePltProduct> exportedVarieties = new Dictionary<string, AgLVIObjMgmtReferencePltProduct>(); ;
            // Planted products are read from the card as it stands, so card products must already
            // have been created by CreateProducts for any variety to match.
            List<AgLVObjBase> planted = _versaExporter.Card.FindListOfObjects(AgLVObjectType.ObjMgmtProductPlanted);

            // build a lookup table from
            foreach (string variety in varieties)
            {
                mpnProductDataSet.ProductsRow prd = ProductDataSet.Products.FindByNameOrNameIncludingManufacturer(variety);

                // verify the product is the correct crop
                if (prd?.CropKey != cropZone.CropKey)
                    prd = null;

                if (prd != null)
                {
                    AgLVObjMgmtProductPlanted plantedProduct = planted.Cast<AgLVObjMgmtProductPlanted>().FirstOrDefault(item => (item).ReferenceNumber == prd.ProductKey.ToString());

                    if (plantedProduct != null)
                    {
                        exportedVarieties.Add(variety, plantedProduct);
                    }
                    else
                    {
                        // The product is in the database and has the right crop, but no planted
                        // product on the card carries its key as ReferenceNumber.
                        diagnostics.Add(_logger, mpnDiagnosticType.Error, "Versa: Variety '" + variety + "' was not found in the exported product list.", cropZone.FieldRow.Name);
                    }
                }
                else if (!variety.Equals("No Product", StringComparison.OrdinalIgnoreCase) && !variety.Contains(","))
                {
                    diagnostics.Add(mpnDiagnosticType.Warning, "Versa: Variety '" + variety + "' was not found in the database product list.", cropZone.GetContext());
                }
            }

            // The test is on values found in the layer, not on matches. A layer whose varieties
            // all failed to match still produces a grid in which every cell is null.
            if (varieties.Any())
            {
                double cellSizeUsed = Configuration.CellSizeMeters <= 0 ? Capabilities.DefaultCellSizeInMeters : Configuration.CellSizeMeters;

                // generate a overlay that copies the boundaries from the feature set
                mpnGISSurfaceFeatureSet overlaySurfaceFeatures =
                     new mpnGISCartesianSurfaceFeatureSet(cropZone.Boundary.Geometry ?? cropZone.FieldRow.Boundary.Geometry, cellSizeUsed);

                mpnGISSpatialMerger merger = new mpnGISSpatialMerger(overlaySurfaceFeatures.Constraint);

                // replace the rx attributes with the variety attribute
                layer.GISFeatureSet.Attributes.PushAndClearSelected();
                layer.GISFeatureSet.Attributes["Variety"].Selected = true;
                merger.Merge(overlaySurfaceFeatures, layer.GISFeatureSet);
                layer.GISFeatureSet.Attributes.PopSelected();

                if (overlaySurfaceFeatures.Count > 0)
                {
                    AgLVSetupReferenceFile referenceFile = new AgLVSetupReferenceFile(versaField);
                    // The grid origin is the overlay extent's minimum corner, and each cell size
                    // is span divided by cell count. Example: XSpan 90 over 10 cells gives
                    // CellWidth 9.
                    referenceFile.ReferenceLocation = new AgLVGeodeticPoint(overlaySurfaceFeatures.Extent.MinX, overlaySurfaceFeatures.Extent.MinY, 0);
                    referenceFile.CellHeight = overlaySurfaceFeatures.Extent.YSpan / overlaySurfaceFeatures.NumYCells;
                    referenceFile.CellWidth = overlaySurfaceFeatures.Extent.XSpan / overlaySurfaceFeatures.NumXCells;

                    // Grid dimensions are cast to ushort. Rows follow the Y cells and columns the
                    // X cells.
                    AgLVSetupReferenceDataPltProduct refData = new AgLVSetupReferenceDataPltProduct((ushort)overlaySurfaceFeatures.NumYCells, (ushort)overlaySurfaceFeatures.NumXCells);
                    for (int i = 0; i < overlaySurfaceFeatures.NumYCells; ++i)
                    {
                        for (int j = 0; j < overlaySurfaceFeatures.NumXCells; ++j)
                        {
                            // The overlay is indexed [x, y] while the reference grid takes (row,
                            // column), so j and i appear in swapped order in the two calls.
                            mpnGISSurfaceFeature feature = overlaySurfaceFeatures[j, i];

                            // populate no data spots and no product matches
                            if (feature == null || feature.CellType == mpnSurfaceCellType.NoDataCell)
                            {
                                refData.SetRasterGridValue((ushort)i, (ushort)j, null, _versaExporter.ErrorList);
                            }
                            else if (feature["Variety"] == null || !exportedVarieties.ContainsKey(feature["Variety"].ToString()))
                            {
                                refData.SetRasterGridValue((ushort)i, (ushort)j, null, _versaExporter.ErrorList);
                            }
                            else
                            {
                                AgLVIObjMgmtReferencePltProduct product = exportedVarieties[feature["Variety"].ToString()];
                                refData.SetRasterGridValue((ushort)i, (ushort)j, product, _versaExporter.ErrorList);
                            }
                        }
                    }

                    referenceFile.SetReferenceData(refData, _versaExporter.ErrorList);

                    _versaExporter.Card.AddReferenceFile(referenceFile, _versaExporter.ErrorList);
                }
            }
            else
            {
                diagnostics.Add(mpnDiagnosticType.Warning, "Versa: Variety Locator failed to export due to no matching products", cropZone.GetContext());
            }
        }

        /// <summary>
        /// With a key: a field that has a card field gets every pattern tied to it, its farm or its
        /// grower. For a crop zone, each sibling crop zone under the same field with a card field
        /// gets the patterns tied to that field, farm or grower. Without a key, each pattern is
        /// matched to fields and crop zones and attached to every one that has a card field.
        /// </summary>
        private void AddGuidancePatterns(mpnDiagnostics diagnostics, Guid? domainKey = null)
        {
            if (domainKey != null)
            {
                ImpnDomain domain = ResourceDataSet.CropZone.FindByCropZoneKey(domainKey.Value) as ImpnDomain ?? ResourceDataSet.Field.FindByFieldKey(domainKey.Value);

                if (domain is ImpnFieldRow)
                {
                    if (_versaExporter.GetVersaField(((ImpnResource)domain).Key) != null)
                    {
                        AddGuidancePatternsForDomainHierarchy(((ImpnResource)domain).Key, ((ImpnResource)domain).Key, ((ImpnResource)domain.Parent).Key, ((ImpnResource)domain.Parent.Parent).Key, diagnostics);
                    }
                }
                else if (domain is ImpnCropZoneRow)
                {
                    foreach (mpnResourceDataSet.CropZoneRow cropZone in ResourceDataSet.CropZone.Where(item => item.FieldKey == ((ImpnResource)domain.Parent).Key))
                    {
                        if (_versaExporter.GetVersaField(cropZone.CropZoneKey) != null)
                        {
                            AddGuidancePatternsForDomainHierarchy(cropZone.CropZoneKey, ((ImpnResource)domain.Parent).Key, ((ImpnResource)domain.Parent.Parent).Key, ((ImpnResource)domain.Parent.Parent.Parent).Key, diagnostics);
                        }
                    }
                }
            }
            else
            {
                foreach (mpnResourceDataSet.GuidancePatternRow guidancePatternRow in ResourceDataSet.GuidancePattern)
                {
                    List<Guid> domainMatches = new List<Guid>();
                    ImpnDomainRow domainRow = null;

                    // A pattern tied to a field matches that field and all its crop zones. One
                    // tied to a farm or grower matches only the fields its line crosses, plus
                    // their crop zones. A pattern tied to any other key matches nothing.
                    domainRow = ResourceDataSet.Field.FindByFieldKey(guidancePatternRow.RelatedDomainKey);
                    if (domainRow != null)
                    {
                        domainMatches.Add(guidancePatternRow.RelatedDomainKey);
                        foreach (mpnResourceDataSet.CropZoneRow cropZone in (domainRow as mpnResourceDataSet.FieldRow).GetCropZoneRows())
                        {
                            domainMatches.Add(cropZone.Key);
                        }
                    }
                    else
                    {
                        domainRow = ResourceDataSet.Farm.FindByFarmKey(guidancePatternRow.RelatedDomainKey);
                        if (domainRow != null)
                        {
                            foreach (mpnResourceDataSet.FieldRow field in (domainRow as mpnResourceDataSet.FarmRow).GetFieldRows())
                            {
                                if (DoesGuidanceIntersectField(guidancePatternRow, field))
                                {
                                    domainMatches.Add(field.Key);
                                    foreach (mpnResourceDataSet.CropZoneRow cropZone in field.GetCropZoneRows())
                                    {
                                        domainMatches.Add(cropZone.Key);
                                    }
                                }
                            }
                        }
                        else
                        {
                            domainRow = ResourceDataSet.Business.FindByBusinessKey(guidancePatternRow.RelatedDomainKey);
                            if (domainRow != null)
                            {
                                foreach (mpnResourceDataSet.FarmRow farm in (domainRow as mpnResourceDataSet.BusinessRow).GetFarmRows())
                                {
                                    foreach (mpnResourceDataSet.FieldRow field in farm.GetFieldRows())
                                    {
                                        if (DoesGuidanceIntersectField(guidancePatternRow, field))
                                        {
                                            domainMatches.Add(field.Key);
                                            foreach (mpnResourceDataSet.CropZoneRow cropZone in field.GetCropZoneRows())
                                            {
                                                domainMatches.Add(cropZone.Key);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Each match gets its own group file holding this one pattern. If that pattern
                    // was already written to the field, the group file is still added, only
                    // without the pattern.
                    foreach (Guid matchKey in domainMatches)
                    {
                        AgLVSetupObjMgmtField versaField = _versaExporter.GetVersaField(matchKey);

                        if (versaField != null)
                        {
                            AgLVObjMgmtField versaFieldObj = _versaExporter.Card.FindObject(versaField.ObjectID, AgLVObjectType.ObjMgmtField) as AgLVObjMgmtField;
                            AgLVSetupPatternGroupFile versaGroupFile = new AgLVSetupPatternGroupFile(versaFieldObj);
                            AddGuidancePatternForField(versaGroupFile, versaFieldObj, guidancePatternRow, diagnostics);
                            _versaExporter.Card.AddPatternGroupFile(versaGroupFile, _versaExporter.ErrorList);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The pattern's line is parsed from its XML details. AB and Pivot patterns use their AB
        /// line and Curve uses its curve, while every other type never matches. A missing curve,
        /// boundary or boundary geometry also gives false.
        /// </summary>
        private bool DoesGuidanceIntersectField(mpnResourceDataSet.GuidancePatternRow guidanceRow, ImpnDomainRow field)
        {
            mpnGuidancePattern guidance = mpnGuidancePattern.FromXml(guidanceRow.Details);
            mpnCurve curve = null;

            switch (guidance.GuidancePatternType)
            {
                case mpnGuidancePatternType.AB:
                    curve = (guidance as mpnABGuidancePattern).GetABLine();
                    break;
                case mpnGuidancePatternType.Curve:
                    curve = (guidance as mpnCurveGuidancePattern).Curve;
                    break;
                case mpnGuidancePatternType.Pivot:
                    curve = (guidance as mpnPivotGuidancePattern).GetABLine();
                    break;
                default:
                    return false;
            }

            return curve != null && field.Boundary != null && field.Boundary.Geometry != null && field.Boundary.Geometry.Intersects(curve);
        }

        /// <summary>
        /// Collects into one group file every pattern tied to the field, farm or grower key, and
        /// adds it even when none match. versaField is used without a null check, so both callers
        /// confirm GetVersaField first.
        /// </summary>
        private void AddGuidancePatternsForDomainHierarchy(Guid versaFieldKey, Guid fieldKey, Guid farmKey, Guid growerKey, mpnDiagnostics diagnostics)
        {
            AgLVSetupObjMgmtField versaField = _versaExporter.GetVersaField(versaFieldKey);
            AgLVObjMgmtField versaFieldObj = _versaExporter.Card.FindObject(versaField.ObjectID, AgLVObjectType.ObjMgmtField) as AgLVObjMgmtField;
            AgLVSetupPatternGroupFile versaGroupFile = new AgLVSetupPatternGroupFile(versaFieldObj);

            foreach (mpnResourceDataSet.GuidancePatternRow guidancePatternRow in ResourceDataSet.GuidancePattern.Where(row => row.RelatedDomainKey == fieldKey || row.RelatedDomainKey == farmKey || row.RelatedDomainKey == growerKey))
            {
                AddGuidancePatternForField(versaGroupFile, versaFieldObj, guidancePatternRow, diagnostics);
            }

            _versaExporter.Card.AddPatternGroupFile(versaGroupFile, _versaExporter.ErrorList);
        }

        /// <summary>
        /// Example: a pattern's key text followed by card field object id 7 identifies that pattern
        /// on that one card field; the same pattern on another field gives a different string.
        /// </summary>
        private string GetGuidanceFieldKey(mpnResourceDataSet.GuidancePatternRow guidance, AgLVObjMgmtField versaField)
        {
            return guidance.GuidancePatternKey.ToString() + versaField.ObjectID.ToString();
        }

        /// <summary>
        /// Writes one pattern to one card field, unless _exportedFieldGuidancePatterns already
        /// holds the pair. AB lines use their first two points, curves use every point in order,
        /// and pivots use the AB line points plus center and radius. ABPlus and Spiral only add an
        /// information diagnostic and return without recording the pair, so each later attempt
        /// reports again. Other types produce a pattern file with no data.
        /// </summary>
        private void AddGuidancePatternForField(AgLVSetupPatternGroupFile versaGroupPatterns, AgLVObjMgmtField versaField, mpnResourceDataSet.GuidancePatternRow guidancePatternRow, mpnDiagnostics diagnostics)
        {
            string guidanceFieldKey = GetGuidanceFieldKey(guidancePatternRow, versaField);
            if (!_exportedFieldGuidancePatterns.Contains(guidanceFieldKey))
            {
                AgLVSetupPatternFile versaPattern = new AgLVSetupPatternFile(versaField);
                versaPattern.Description = guidancePatternRow.Name;

                mpnGuidancePattern guidance = mpnGuidancePattern.FromXml(guidancePatternRow.Details);
                List<mpnPoint> pts = null;

                switch (guidance.GuidancePatternType)
                {
                    case mpnGuidancePatternType.AB:
                        AgLVSetupPatternDataABLine abline = new AgLVSetupPatternDataABLine();

                        pts = (guidance as mpnABGuidancePattern).GetABLine().ToList();
                        // Points are passed longitude first, latitude second, with elevation 0;
                        // the AB line needs at least two points.
                        mpnPoint ptA = pts[0];
                        mpnPoint ptB = pts[1];
                        AgLVGeodeticPoint a = new AgLVGeodeticPoint(ptA.Longitude, ptA.Latitude, 0.0);
                        AgLVGeodeticPoint b = new AgLVGeodeticPoint(ptB.Longitude, ptB.Latitude, 0.0);

                        abline.SetLineValues(a, b, _versaExporter.ErrorList);
                        versaPattern.SetPatternData(abline, _versaExporter.ErrorList);
                        break;
                    case mpnGuidancePatternType.ABPlus:
                        diagnostics.Add(mpnDiagnosticType.Information, "Pattern Type A Plus is not supported on AgLeader Versa: " + guidancePatternRow.Name);
                        return;
                    case mpnGuidancePatternType.Curve:
                        AgLVSetupPatternDataCurve curve = new AgLVSetupPatternDataCurve();

                        pts = (guidance as mpnCurveGuidancePattern).Curve.ToList();
                        foreach (mpnPoint pt in pts)
                        {
                            AgLVGeodeticPoint tmpPoint = new AgLVGeodeticPoint(pt.Longitude, pt.Latitude, 0.0);
                            curve.AddCurvePoint(tmpPoint, _versaExporter.ErrorList);
                        }

                        versaPattern.SetPatternData(curve, _versaExporter.ErrorList);
                        break;
                    case mpnGuidancePatternType.Pivot:
                        AgLVSetupPatternDataPivot pivot = new AgLVSetupPatternDataPivot();

                        mpnPivotGuidancePattern pivotPattern = guidance as mpnPivotGuidancePattern;
                        pts = pivotPattern.GetABLine().ToList();

                        AgLVGeodeticPoint ptAP = new AgLVGeodeticPoint(pts[0].Longitude, pts[0].Latitude, 0.0);
                        AgLVGeodeticPoint ptBP = new AgLVGeodeticPoint(pts[1].Longitude, pts[1].Latitude, 0.0);
                        AgLVGeodeticPoint ptCP = new AgLVGeodeticPoint(pivotPattern.Center.Longitude, pivotPattern.Center.Latitude, 0.0);

                        pivot.SetPivotValues(ptAP, ptBP, ptCP, pivotPattern.Radius, _versaExporter.ErrorList);

                        switch (pivotPattern.Options)
                        {
                            case mpnGuidancePatternOption.Clockwise:
                                pivot.PivotDirection = AgLVPatternPivotDirection.Clockwise;
                                break;
                            case mpnGuidancePatternOption.CounterClockwise:
                                pivot.PivotDirection = AgLVPatternPivotDirection.Counterclockwise;
                                break;
                            // None, and any option not listed, both give an Unknown pivot
                            // direction.
                            case mpnGuidancePatternOption.None:
                            default:
                                pivot.PivotDirection = AgLVPatternPivotDirection.Unknown;
                                break;
                        }

                        versaPattern.SetPatternData(pivot, _versaExporter.ErrorList);
                        break;
                    case mpnGuidancePatternType.Spiral:
                        diagnostics.Add(mpnDiagnosticType.Information, "Pattern Type Spiral is not supported on AgLeader Versa: " + guidancePatternRow.Name);
                        return;
                    default:
                        break;
                }

                // The pattern file is added to the card first, and the object it returns is what
                // the group file links to.
                AgLVPatternFile vPat = _versaExporter.Card.AddPatternFile(versaPattern, _versaExporter.ErrorList);

                versaGroupPatterns.AddPatternFile(vPat, _versaExporter.ErrorList);

                // Recording the pair only after a successful add means a pattern that threw part
                // way through can be tried again on a later call.
                _exportedFieldGuidancePatterns.Add(GetGuidanceFieldKey(guidancePatternRow, versaField));
            }
        }

        /// <summary>
        /// Example: a 25-character name becomes its first 20 characters; a shorter name is kept
        /// whole. With a null factory the truncated text is returned without a uniqueness check.
        /// The name must not be null.
        /// </summary>
        private static string GetSafeName(string name, mpnUniqueNameFactory factory)
        {
            //safe name - max length 20.
            string safe = name.Substring(0, name.Length > 20 ? 20 : name.Length);
            if (factory != null)
                safe = factory.GetUniqueName(safe);

            return safe;
        }
        #endregion

        #region Dispose Pattern implementation
        /// <summary>
        /// Disposal only clears the exporter's card reference; nothing else held by the writer or
        /// the exporter is released here.
        /// </summary>
        public void Dispose()
        {
            _versaExporter.Card = null;
        }
        #endregion
    }
}
