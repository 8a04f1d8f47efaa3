/*
 * Writes setup and prescription cards for an AgLeader Versa monitor. It feeds rows from the
 * resource and product data sets into a VersaCardExporter through the mpnCardWriter publish
 * sequence. BeginPublishCore initializes the exporter. PublishResourcesCore and
 * PublishWorkItemCore then add products, the grower-farm-field hierarchy, guidance patterns,
 * prescriptions and operators. EndPublishCore picks the monitor compatibility type from the
 * firmware property and completes the export. Each Add step registers an entity in the exporter's
 * Export catalog through a GetOrAdd or Add call, asks the Versa exporter to create the matching
 * card object, and copies the returned unique names onto the work item when there is one. Guidance
 * patterns are de-duplicated per pattern and card field in a set kept for the writer's lifetime.
 */
using AgLeader.VersaComponent;
using AgLeader.VersaComponent.BaseTypes;
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.GIS.Data;
using TorraNor.GIS.GuidancePatterns;
using TorraNor.Resource.Data;
using TorraNor.Resource.Interfaces.Domains;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using static TorraNor.LandeFen.CardManager.mpnCardWriter;
using static TorraNor.Resource.Data.mpnResourceDataSet;

namespace TorraNor.LandeFen.CardManagers.AgLeaderVersatile
{
	/// <summary>
	/// Disposal only detaches the card from the Versa exporter by setting its Card property to
	/// null; no finalizer is declared, so this happens only when Dispose is called.
	/// </summary>
	public class VersaCardWriter : mpnCardWriter, IDisposable
	{
        #region Constants and declarations.
        //================================================================================

        #region Instance Variables...
        //================================================================================
        private static readonly string FirmwareProperty = "Firmware Version";
        /// <summary>
        /// Passed to the base constructor as the writer key and reported back through Key as
        /// WriterKey in the capabilities.
        /// </summary>
        private static readonly Guid _key = new Guid("E43E7003-C37A-4D80-B9FE-03E90C14B28A");
        /// <summary>
        /// Used only to log exception messages that the publish methods also add to their
        /// diagnostics.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

	    /// <summary>
	    /// Typed reference to the same exporter the base class holds in Exporter, so Versa-specific
	    /// calls such as CreateField and Card need no cast at each use.
	    /// </summary>
	    private readonly VersaCardExporter _versaExporter = null;
		/// <summary>
		/// Holds keys built by GetGuidanceFieldKey, made of a pattern key joined to a card field
		/// ObjectID. Both the work-item path and the backfill path check this set, so a pattern is
		/// written at most once per card field across all publish calls of this writer.
		/// </summary>
		private readonly HashSet<string> _exportedFieldGuidancePatterns = null;
        /// <summary>
        /// One factory for the whole writer, so operator names made unique in one AddOperators call
        /// stay unique against names handed out earlier.
        /// </summary>
        private readonly Utilities.mpnUniqueNameFactory _uniqueOperatorNameFactory = null;
        //================================================================================
        #endregion Instance Variables...
        #endregion Constants and declarations.

        #region Constructors and destructors.
        //================================================================================
        public VersaCardWriter(string outputPath, mpnVRAWriterConfiguration configuration, mpnResourceDataSet resourceDataSet, mpnProductDataSet productDataSet, mpnCardManager manager)
            : base(_key, new VersaCardExporter(outputPath, null), configuration, resourceDataSet, productDataSet, manager)
        {
            // Created here rather than lazily because AddGuidancePatternForField reads it on every
            // call.
            _exportedFieldGuidancePatterns = new HashSet<string>();
            // The base constructor received the VersaCardExporter built inline above, so this cast
            // yields that instance rather than null.
            _versaExporter = Exporter as VersaCardExporter;
            // Only GetSafeName uses this factory, for operator names.
            _uniqueOperatorNameFactory = new Utilities.mpnUniqueNameFactory(int.MaxValue);
        }
        //================================================================================
        #endregion Constructors and destructors.

        #region Methods, Protected.
        //================================================================================
        protected override TorraNor.LandeFen.CardManager.mpnCardWriterCapabilities CapabilitiesCore
        {
            // A new capabilities object is built on each read, so edits to the returned instance
            // do not persist.
            get
            {
                // DefaultCellSizeInMeters is what AddRx falls back to when the configuration's
                // cell size is zero or negative. Since rasterization is required for all cards,
                // raster output is the norm for prescriptions.
                mpnCardWriterCapabilities capabilities = new mpnCardWriterCapabilities()
                {
                    WriterKey = this.Key,
                    WriterName = "AgLeader Versa",
                    ManagerKey = this.CardManager.Key,
                    ManagerName = this.CardManager.Name,
                    RasterizationRequirement = mpnCardWriterRasterizationRequirement.All,
                    DefaultCellSizeInMeters = 9.144,
                    MinimumCellSizeInMeters = 0.1,
                    MaximumCellSizeInMeters = double.MaxValue,
                    SupportsSetupCard = true,
                    SupportsRxCard = true,
                    SupportsControllerUnits = false,
                    SupportsVarietyLocator = true
                };

                // Firmware choice shown to the user. CanFreeForm is false, so a value is picked
                // from the list below, and each string must match a case label in EndPublishCore
                // or the export falls back to the default compatibility type.
                mpnCardWriterProperty firmwareProperty = new mpnCardWriterProperty();
                firmwareProperty.Name = FirmwareProperty;
                firmwareProperty.CanFreeForm = false;
                firmwareProperty.Visible = true;
                firmwareProperty.PropertyScope = mpnVRAWriterPropertyScopes.All;

                firmwareProperty.Values.Add("Integra_V1");
                firmwareProperty.Values.Add("Integra_V2");
                firmwareProperty.Values.Add("Integra_V3");
                firmwareProperty.Values.Add("Integra_V4");
                firmwareProperty.Values.Add("Integra_V5");
                firmwareProperty.Values.Add("Integra_V6");
                firmwareProperty.Values.Add("InCommand_V1");       
                firmwareProperty.Values.Add("InCommand_V2");       

                // The firmware property is the only custom property this writer adds to the
                // capabilities.
                capabilities.Properties.Add(firmwareProperty);
                return capabilities;
            }
        }

        protected override Utilities.mpnDiagnostics BeginPublishCore()
        {
            // Must run before any resource or work item is published, since the later steps add
            // objects to the exporter's card and catalog.
            return Exporter.Initialize(false);
        }

        protected override Utilities.mpnDiagnostics PublishResourcesCore()
        {
			// Collects errors for the caller; exceptions are caught below and turned into entries
			// here instead of propagating.
			var diagnostics = new Utilities.mpnDiagnostics();

			try
            {
                // With no prescribed product list, AddProducts walks the whole product data set
                // and filters by the export resource flags.
                AddProducts(diagnostics);

			    if(Configuration.ExportResourceTypes.HasFlag(mpnVRAExportResourceTypes.Setup))    //Only add Domains for setup cards.. Rx cards will just export the basic grower-farm-field hierarchy.
                {
                    // A null work item makes AddDomains export every exportable grower, farm and
                    // field, filtered by the crop and commodity settings.
                    AddDomains(diagnostics, null);
		            // A null domain key switches AddGuidancePatterns to its backfill mode, which
		            // starts from every guidance pattern row and finds the card fields it belongs
		            // to.
		            AddGuidancePatterns(diagnostics, null);
                }

                // Operators are written only when the Operator flag is set here, while
                // PublishWorkItemCore writes them unconditionally.
                if (Configuration.ExportResourceTypes.HasFlag(mpnVRAExportResourceTypes.Operator))
                {
                    AddOperators(diagnostics);
                }
            }
            catch (Exception exception)
            {
				// Whatever was added before the exception stays in the exporter; only the
				// remaining steps are skipped.
				diagnostics.Add(Utilities.mpnDiagnosticType.Error, exception.Message, "Versa Card Writer", nameof(PublishResourcesCore), exception);
                _logger.Error(exception.Message);
            }

			return diagnostics;
        }


        protected override Utilities.mpnDiagnostics PublishWorkItemCore(mpnVRAWorkItem item)
        {
            // Each work item gets its own diagnostics, so one failing item does not stop the
            // caller from publishing the next.
            var diagnostics = new Utilities.mpnDiagnostics();
            try
            {
                //Add all of the products referenced by the prescriptions...
                foreach (var rxProducts in item.Prescriptions)
                {
                    // Each call adds the prescription's products and then runs CreateProducts, so
                    // products exist on the card before AddRx builds attributes from them.
                    AddProducts(diagnostics, rxProducts.Products);
                }

                // Must run before AddGuidancePatterns and AddRx. Both look up the field by
                // DomainKey, the first on the Versa exporter and the second in the Export catalog,
                // and these lookups find only fields that AddDomains already created.
                AddDomains(diagnostics, item);
                // Only patterns tied to this domain's field, farm or grower reach the card fields
                // created for it.
                AddGuidancePatterns(diagnostics, item.DomainKey);

                foreach (var rx in item.Prescriptions)
                {
                    // Every prescription of the item is written against the same domain key.
                    AddRx(rx, item.DomainKey, diagnostics);                 
                }

				// AddOperators returns at once when the card already holds management persons, so
				// only the first work item that writes any actually adds them.
				AddOperators(diagnostics);
            }
            catch (Exception exception)
            {
                // The context text comes from the work item so the error can be traced to the
                // prescription that failed.
                diagnostics.Add(Utilities.mpnDiagnosticType.Error, exception.Message,
                    GetDiagnosticContextFromWorkItem(item), nameof(PublishWorkItemCore), exception);
                _logger.Error(exception.Message);
            }
            return diagnostics;
        }

        protected override Utilities.mpnDiagnostics EndPublishCore()
        {

            // Default used when the firmware property is missing, has no value, or holds a string
            // not handled below.
            var monitorType = AgLVMonitorCompatibilityType._10_1;

            // Both the property and its value are checked because the configuration may not
            // contain this writer's property at all.
            if (Configuration.Properties[FirmwareProperty] != null && Configuration.Properties[FirmwareProperty].Value != null)
            {
                // Integra_V1 to V6 map one-to-one onto the _10_1 to _10_6 types, and InCommand_V1
                // and V2 onto _20_1 and _20_2. For example, a value of "Integra_V4" yields _10_4.
                switch (Configuration.Properties[FirmwareProperty].Value)
                {
                    case "Integra_V1":
                        monitorType = AgLVMonitorCompatibilityType._10_1;
                        break;
                    case "Integra_V2":
                        monitorType = AgLVMonitorCompatibilityType._10_2;
                        break;
                    case "Integra_V3":
                        monitorType = AgLVMonitorCompatibilityType._10_3;
                        break;
                    case "Integra_V4":
                        monitorType = AgLVMonitorCompatibilityType._10_4;
                        break;
                    case "Integra_V5":
                        monitorType = AgLVMonitorCompatibilityType._10_5;
                        break;
                    case "Integra_V6":
                        monitorType = AgLVMonitorCompatibilityType._10_6;
                        break;
                    case "InCommand_V1":
                        monitorType = AgLVMonitorCompatibilityType._20_1;
                        break;
                    case "InCommand_V2":
                        monitorType = AgLVMonitorCompatibilityType._20_2;
                        break;
                    default:
                        monitorType = AgLVMonitorCompatibilityType._10_1;
                        break;
                }
            }
            // The version type is set just before Complete so the chosen compatibility applies to
            // the card that Complete writes.
            _versaExporter.VersionType = monitorType;
            return Exporter.Complete();
        }

        //================================================================================
        #endregion Methods

        #region Methods, Private.
        //================================================================================        
        private void AddDomains(Utilities.mpnDiagnostics diagnostics, mpnVRAWorkItem item = null)
        {
            // With a work item, only the single domain named by its DomainKey is exported, with
            // its grower and farm, and the created names are written back to the item.
            if (item != null)
            {
                BusinessRow businessRow = null;
                FarmRow farmRow = null;
                FieldRow fieldRow = null;

                // The key is tried as a crop zone first, then as a field. If neither matches,
                // domain stays null, both type checks below fail and nothing is added, with no
                // diagnostic.
                Resource.Interfaces.Domains.ImpnDomain domain = this.ResourceDataSet.CropZone.FindByCropZoneKey(item.DomainKey) as Resource.Interfaces.Domains.ImpnDomain;

                if (domain == null)
                {
                    domain = ResourceDataSet.Field.FindByFieldKey(item.DomainKey);
                }

                if (domain is Resource.Interfaces.Domains.ImpnField)
                {
                    // For a field the farm is one parent up and the business two, so the chain is
                    // field, farm, business.
                    businessRow = domain.Parent.Parent as BusinessRow;
                    farmRow = domain.Parent as FarmRow;
                    fieldRow = domain as FieldRow;
					Grower grower = AddGrower(diagnostics, businessRow, item);
					Farm farm = AddFarm(diagnostics, farmRow, grower, item);
                    AddField(diagnostics, fieldRow, farm, grower, item);
				}
                else if (domain is Resource.Interfaces.Domains.ImpnCropZone)
                {
                    // A crop zone sits one level deeper, so each ancestor is one extra Parent away
                    // compared with the field branch.
                    businessRow = domain.Parent.Parent.Parent as BusinessRow;
                    farmRow = domain.Parent.Parent as FarmRow;
                    fieldRow = domain.Parent as FieldRow;
					Grower grower = AddGrower(diagnostics, businessRow, item);
					Farm farm = AddFarm(diagnostics, farmRow, grower, item);
                    // The crop zone itself is passed as the domain, so AddField names it with
                    // BuildFieldName under the default FieldNameRule and uses its boundary.
                    AddField(diagnostics, domain as CropZoneRow, farm, grower, item);
				}
            }
            else
            {
                // Without a work item every business row is visited, and IsGrowerExportable and
                // IsFarmExportable decide which growers and farms go out; names are not recorded
                // because item is null here.
                foreach (BusinessRow businessRow in this.ResourceDataSet.Business.Rows)
                {
                    if (IsGrowerExportable(businessRow))
                    {
						Grower grower = AddGrower(diagnostics, businessRow, item);

                        foreach (FarmRow farmRow in businessRow.GetFarmRows())
                        {
                            if (IsFarmExportable(farmRow))
                            {
								Farm farm = AddFarm(diagnostics, farmRow, grower, item);

                                foreach (FieldRow fieldRow in farmRow.GetFieldRows())
                                {
                                    // Each field row may produce zero, one or several card fields,
                                    // depending on the publication rule.
                                    AddFilteredFields(diagnostics, fieldRow, farm, grower, item);
                                }
                            }
                        }
                    }
                }
            }
        }

        private void AddFilteredFields(Utilities.mpnDiagnostics diagnostics, Resource.Data.mpnResourceDataSet.FieldRow field,  Farm farm,  Grower grower, mpnVRAWorkItem item)
        {
            // Crop zones are filtered by the configured crop and commodity keys before the
            // publication rule decides how they appear.
            var filteredCropZones = field.GetFilteredCropZones(Configuration.CropKeyFilter, Configuration.CommodityKeyFilter);

            //Handle the different ways to handle field publication..
            if (Configuration.PublishFieldRule == mpnVRAWriterConfiguration.FieldPublicationRule.OnlyPublishIfMatched)
            {
                // OnlyPublishIfMatched has three outcomes. With no matching crop zone the plain
                // field is written. With exactly one match, that crop zone stands in for the field
                // under the default name rule. With several matches, the field and each crop zone
                // are all written, the zones with their names appended; three matches give four
                // card fields.
                if (!filteredCropZones.Any())
                {
                    AddField(diagnostics, field, farm, grower, item);
                }
                else if (filteredCropZones.Count() == 1)
                {
                    AddField(diagnostics, filteredCropZones.First(), farm, grower, item);
                }
                else
                {
                    AddField(diagnostics, field, farm, grower, item);

                    foreach (var cropzone in filteredCropZones)
                    {
                        AddField(diagnostics, cropzone, farm, grower, item, FieldNameRule.AppendCropZoneToFieldName);
                    }
                }
            }
            else if (Configuration.PublishFieldRule == mpnVRAWriterConfiguration.FieldPublicationRule.PublishFieldName)
            {
                // PublishFieldName ignores crop zones for naming and writes the field row once.
                AddField(diagnostics, field, farm, grower, item);
            }
            else if (Configuration.PublishFieldRule == mpnVRAWriterConfiguration.FieldPublicationRule.PublishCropZoneName)
            {
                // PublishCropZoneName writes one card field per matching crop zone named only by
                // the zone; a field with no matching zone produces nothing.
                foreach (var cropzone in filteredCropZones)
                {
                    AddField(diagnostics, cropzone, farm, grower, item, FieldNameRule.JustCropZoneName);
                }
            }
            else
            {
                // An unrecognized rule produces an error entry, and this field is skipped instead
                // of throwing.
                diagnostics.Add(Utilities.mpnDiagnosticType.Error, string.Format("The PublishFieldRule's value is unrecognized {0}", Configuration.PublishFieldRule), "");
            }
        }

        private Grower AddGrower(Utilities.mpnDiagnostics diagnostics, BusinessRow growerRow, mpnVRAWorkItem item)
        {
            // The instance returned by GetOrAddGrower, not the one passed in, is used afterwards,
            // so repeated calls for one business share the catalog's grower.
            Grower grower = base.Exporter.Export.GetOrAddGrower(new Grower(growerRow));
            // CreateGrower returns the name used on the card, which may differ from the row name;
            // that name is what the work item records.
            var uniqueGrowerName = _versaExporter.CreateGrower(grower, diagnostics);

            if (item != null)
            {
                item.GrowerName = uniqueGrowerName;
            }

            return grower;
        }

        private Farm AddFarm(Utilities.mpnDiagnostics diagnostics, FarmRow farmRow, Grower grower, mpnVRAWorkItem item)
        {
            // The farm is registered under its grower in the catalog before the card object is
            // created from it.
            Farm farm = base.Exporter.Export.GetOrAddFarm(new Farm(farmRow), grower);
            // The returned name is the one actually written for the farm, kept on the work item
            // for later reporting.
            var uniqueFarmName = _versaExporter.CreateFarm(farm, grower, diagnostics);

            if (item != null)
            {
                item.FarmName = uniqueFarmName;
            }

            return farm;
        }

        private Field AddField(Utilities.mpnDiagnostics diagnostics, Resource.Interfaces.Domains.ImpnDomainRow domain, Farm farm, Grower grower, mpnVRAWorkItem item, FieldNameRule fieldNameRule = default(FieldNameRule))
        {
            Field field = null;
            string fieldName = string.Empty;

            FieldRow fieldRow = null;

            // A field row supplies its own name and boundary geometry. Any other domain is treated
            // as a crop zone whose parent is the field.
            if (domain is FieldRow)
            {
                fieldRow = domain as FieldRow;
                fieldName = fieldRow.Name;
                field = new Field(fieldRow, fieldName, fieldRow.Boundary.Geometry);
            }
            else
            {
                fieldRow = domain.Parent as FieldRow;

                CropZoneRow cropZoneRow = domain as CropZoneRow;

                if (fieldRow != null)
                {
                    // BuildFieldName combines field and crop zone names according to the rule;
                    // with the default rule this is the name used when a single crop zone stands
                    // in for its field.
                    fieldName = BuildFieldName(fieldNameRule, fieldRow.Name, cropZoneRow.Name);
                }
                else
                {
                    // Without a parent field row only the crop zone's own name is available.
                    fieldName = cropZoneRow.Name;
                }

                TorraNor.Geometry.mpnRegion geometry = null;

                // The crop zone's boundary is preferred. If it has none, the parent field's
                // boundary is used, and if both are missing the field is created with null
                // geometry.
                if (domain.Boundary != null)
                {
                    geometry = domain.Boundary.Geometry;
                }

                if (geometry == null)
                {
                    if (domain.Parent.Boundary != null)
                    {
                        geometry = domain.Parent.Boundary.Geometry;
                    }
                }

                field = new Field(cropZoneRow, fieldName, geometry);
            }

            // The catalog's instance replaces the local one, so later lookups by key, such as
            // GetFieldByKey in AddRx, see the same object.
            field = Exporter.Export.GetOrAddField(field, farm, grower);

            // CreateField registers the card field; GetVersaField relies on this when the guidance
            // pattern methods later find the field's ObjectID.
            var uniqueFieldName = _versaExporter.CreateField(diagnostics, field, farm);

            //Set the propert fields on the work item..
            if (item != null)
            {
                item.FieldName = uniqueFieldName;
            }
             
            // Variety layers are produced only when a field row was resolved. A field row with
            // exactly one crop zone uses that zone, a field row with none or several gets no
            // layer, and a crop zone always uses itself.
            if (fieldRow != null)
            {
                if (domain is FieldRow && (domain as FieldRow).GetCropZoneRows().Length == 1)
                {
                    ProcessVarietyLocator((domain as FieldRow).GetCropZoneRows()[0], diagnostics);
                }
                else if (domain is CropZoneRow)
                {
                    ProcessVarietyLocator(domain as CropZoneRow, diagnostics);
                }
            }
            return field;
        }

        private void AddProducts(Utilities.mpnDiagnostics diagnostics, mpnVRAPrescribedProducts rxProducts = null)
        {
            // Prescribed path: each prescribed product is mapped to its product row, and
            // AddProduct ignores any that map to null. CreateProducts then pushes the catalog to
            // the card.
            if (rxProducts != null)
            {
                foreach (var item in rxProducts)
                {
                    mpnProductDataSet.ProductsRow productRow = GetProductsRowFromPrescribedProduct(item);
                    AddProduct(productRow);
                }
				_versaExporter.CreateProducts(diagnostics);
            }
            else
            {

                // Applicator products are never exported. The else-if chain checks the flags in
                // order, so with only ProductMixes set a fertilizer or crop protection row is
                // still added through the last branch.
                foreach (mpnProductDataSet.ProductsRow productRow in this.ProductDataSet.Products.Rows)
                {
                    if (productRow.ProductCategoriesRow.ProductType != ProductTypes.ApplicatorProducts)
                    {
                        if (this.Configuration.ExportResourceTypes.HasFlag(mpnVRAExportResourceTypes.PrescribedProducts) && productRow.ProductCategoriesRow.ProductType == ProductTypes.Fertilizer)
                        {
                            AddProduct(productRow);
                        }
                        else if (this.Configuration.ExportResourceTypes.HasFlag(mpnVRAExportResourceTypes.AssociatedProducts) && productRow.ProductCategoriesRow.ProductType == ProductTypes.CropProtectionProducts)
                        {
                            AddProduct(productRow);
                        }
                        else if (this.Configuration.ExportResourceTypes.HasFlag(mpnVRAExportResourceTypes.ProductMixes))
                        {
                            AddProduct(productRow);
                        }
                    }
                }

                // now create all the products ProductMix members
                foreach (TorraNor.LandeFen.CardManager.Exporter.Product exportProduct in base.Exporter.Export.ResourceCatalog.Products.Where(p => p.ProductType == ProductType.ProductMix))
                {
                    TorraNor.Resource.Data.mpnProductDataSet.ProductsRow mixProductRow = ((KeyedEntity)exportProduct).SourceObject as TorraNor.Resource.Data.mpnProductDataSet.ProductsRow;
                    exportProduct.SetProductMixData(base.Exporter.Export.ResourceCatalog.Products, (from item in base.ProductDataSet.ProductLotMembers
                                                                                                    where item.ParentProductLotKey == mixProductRow.DefaultProductLot.ProductLotKey
                                                                                                    select item));
                }
                // A single CreateProducts call after the mix data is set means the card gets mixes
                // with their members filled in.
                _versaExporter.CreateProducts(diagnostics);
            }
        }

        private void AddProduct(mpnProductDataSet.ProductsRow productRow)
        {
            // Null rows arrive when a prescribed product has no matching product row and are
            // skipped silently.
            if (productRow != null)
            {
                Crop crop = null;

                if (!productRow.IsCropKeyNull())
                {
                    mpnResourceDataSet.CropRow cropRow = ResourceDataSet.Crop.FindByCropKey(productRow.CropKey);

                    if (cropRow != null)
                    {
                        // A crop already in the catalog is reused by key, so several products of
                        // one crop share one catalog crop.
                        crop = base.Exporter.Export.ResourceCatalog.Crops.FirstOrDefault(c => (c as KeyedEntity).Key == cropRow.Key);

                        if (crop == null)
                        {
                            crop = new Crop(cropRow);
                            base.Exporter.Export.AddCrop(crop);
                        }
                    }
                }

                // The product carries its crop, or null when the row has no crop key or the crop
                // row is not found.
                Product product = new Product(productRow, crop);
                base.Exporter.Export.AddProduct(product);
            }
        }

        private void AddOperators(Utilities.mpnDiagnostics diagnostics)
        {
            // Because the check looks at the card, a run that finds no operators to write will
            // look again on the next call.
            if (_versaExporter.Card.FindListOfObjects(AgLVObjectType.MgmtPerson).Any()) return; // written once, not again for each work item
            foreach (EntityRoleActorRow ea in this.ResourceDataSet.EntityRoleActor.Rows)
            {
                // Only entity role rows with the Operator role become management persons, and
                // entities with an empty name are skipped.
                if (ea.RoleKey == Resource.Data.mpnResourceDataSet.RoleKeys.Operator)
                {
                    if (ea.EntityRow.Name.IsNotNullOrEmpty())
                    {
                        try
                        {
                            AgLVSetupObjMgmtPerson ao = new AgLVSetupObjMgmtPerson();
                            // Names are cut to their first 20 characters and then made unique, so
                            // two operators whose names share those 20 characters still get
                            // distinct card names.
                            ao.Name = GetSafeName(ea.EntityRow.Name, _uniqueOperatorNameFactory);

                            _versaExporter.Card.AddObject(ao, _versaExporter.ErrorList);
                        }
                        catch (Exception ex)
                        {
                            // A failure for one operator becomes a warning naming that entity, and
                            // the loop goes on with the rest.
                            diagnostics.Add(Utilities.mpnDiagnosticType.Warning, "Unexpected Operator Error: " + ex.Message,
                                ea.EntityRow.Name, string.Empty, ex);
                        }
                    }                 
                }
            }
        }

        private void AddRx(mpnVRAPrescription vraRx, Guid domainKey, Utilities.mpnDiagnostics diagnostics)
        {
            // A prescription without a source feature set is skipped entirely, with no diagnostic.
            if (vraRx.SrcFeatureSet != null)
            {
                mpnGISFeatureSet exportFeatureSet = null; // the feature set to export

                // The source is rebuilt on a grid when it is not a surface, when the configuration
                // forces resurfacing, or when its cell size falls outside the writer's bounds.
                // Otherwise it is exported unchanged.
                if (!(vraRx.SrcFeatureSet is mpnGISSurfaceFeatureSet) || Configuration.ShouldReSurfaceRasterRxs
                    || IsSurfaceCellSizeOutOfBounds(vraRx.SrcFeatureSet as mpnGISSurfaceFeatureSet))
                {
                    // A configured size of zero or less falls back to the capabilities default of
                    // 9.144 meters.
                    double cellSize = Configuration.CellSizeMeters > 0 ? Configuration.CellSizeMeters : Capabilities.DefaultCellSizeInMeters;
                    // The grid covers the catalog field's boundary, so the field must have been
                    // added by AddDomains before this runs.
                    var rectangularGrid = new mpnGISCartesianSurfaceFeatureSet(base.Exporter.Export.ResourceCatalog.GetFieldByKey(domainKey).BoundaryGeometry, cellSize);
                    // The source values are merged onto the grid within the grid's own constraint.
                    new mpnGISSpatialMerger(rectangularGrid.Constraint).Merge(rectangularGrid, vraRx.SrcFeatureSet);

                    // Setting DstFeatureSet lets the caller see the grid that was actually
                    // exported.
                    vraRx.DstFeatureSet = rectangularGrid;
                    exportFeatureSet = rectangularGrid;
                }
                else
                {
                    exportFeatureSet = vraRx.SrcFeatureSet;
                }
                Rx rx = new Rx();
                rx.Field = base.Exporter.Export.ResourceCatalog.GetFieldByKey(domainKey);
                rx.SourceFeatureSet = exportFeatureSet;
                rx.Key = vraRx.Key;
                foreach (var p in vraRx.Products)
                {
                    Product product = null;
                    mpnProductDataSet.ProductsRow productRow = GetProductsRowFromPrescribedProduct(p);
                    if (productRow != null)
                    {
                        // A product found in the catalog is reused. Otherwise a crop-less product
                        // is built just for this attribute and is not added to the catalog.
                        product = base.Exporter.Export.ResourceCatalog.Products.FirstOrDefault(c => (c as KeyedEntity).Key == productRow.ProductKey);
                        if (product == null)
                        {
                            product = new Product(productRow, null);
                        }
                        // The unit comes from the exported feature set's attribute named by
                        // LayerAttribute, so after regridding it reflects the grid's attribute.
                        RxAttribute attribute = new RxAttribute(p, product, exportFeatureSet.Attributes[p.LayerAttribute].Unit);
                        attribute.LossOfGPSRate = p.GPSLostRate;
                        attribute.OutOfFieldRate = p.OutOfFieldRate;
                        attribute.DefaultRate = p.DefaultRate;
                        rx.Attributes.Add(attribute);
                    }
                }
                // The Rx is added to the catalog before the card object is created from it.
                base.Exporter.Export.Prescriptions.Add(rx);
                _versaExporter.CreateRx(rx, diagnostics);
            }
        }
        /// <summary>
        /// Adds a variety locator asset for the given cropzone.
        /// </summary>
        private void ProcessVarietyLocator(CropZoneRow cropZone, Utilities.mpnDiagnostics diagnostics)
        {
            // Nothing happens unless variety layers are enabled in the configuration.
            if (this.Configuration.ExportVarietyLayers)
            {
                try
                {
                    // A null layer means none could be built for this crop zone, which is not
                    // treated as an error.
                    VarietyLayer varietyLayer = this.CreateVarietyLayerForExport(cropZone, diagnostics);               

                    if (varietyLayer != null)
                    {
                        _versaExporter.CreateVarietyLocatorLayer(varietyLayer, diagnostics);
                    }
                }
                catch (Exception exception)
                {
                    // A failed layer becomes a warning with the crop zone's context, and the field
                    // export continues.
                    diagnostics.Add(Utilities.mpnDiagnosticType.Warning, "Variety layer not exported: " + exception.Message, cropZone.GetContext(), "", exception);
                }
            }
        }


        private void AddGuidancePatterns(Utilities.mpnDiagnostics diagnostics, Guid? domainKey = null)
        {
            // With a domain key, patterns are collected from the domain's own hierarchy. Without
            // one, every pattern row is visited and pushed down to the card fields it covers.
            if (domainKey != null)
            {
                // The same crop-zone-then-field lookup as AddDomains, so both methods resolve a
                // key to the same domain.
                var domain = ResourceDataSet.CropZone.FindByCropZoneKey(domainKey.Value) as Resource.Interfaces.Domains.ImpnDomain;

                if (domain == null)
                {
                    domain = ResourceDataSet.Field.FindByFieldKey(domainKey.Value);
                }

                if (domain is ImpnFieldRow)
                {
                    // Patterns are written only if AddField created a card field under this key.
                    if (_versaExporter.GetVersaField(domain.Key) != null)
                    {
                        // For a field, the card field key and the field key are the same, and the
                        // farm and grower keys come from one and two parents up.
                        AddGuidancePatternsForDomainHierarchy(domain.Key, domain.Key, domain.Parent.Key, domain.Parent.Parent.Key, diagnostics);
                    }
                }
                else if (domain is ImpnCropZoneRow)
                {
                    // A crop zone's siblings under the same field are visited too. Each that has a
                    // card field gets the patterns tied to the parent field, farm or grower.
                    foreach (var field in this.ResourceDataSet.CropZone.Where(item => item.FieldKey == domain.Parent.Key))
                    {
                        if (_versaExporter.GetVersaField(field.CropZoneKey) != null)
                        {
                            AddGuidancePatternsForDomainHierarchy(field.CropZoneKey, domain.Parent.Key, domain.Parent.Parent.Key, domain.Parent.Parent.Parent.Key, diagnostics);
                        }
                    }
                }
            }
            else
            {
                // Each pattern's related domain is resolved as a field, then a farm, then a
                // business; a key matching none of these yields no targets.
                foreach (var guidancePatternRow in this.ResourceDataSet.GuidancePattern)
                {
                    var domainsToBackfill = new List<Guid>();

                    var relatedDomain = ResourceDataSet.Field.FindByFieldKey(guidancePatternRow.RelatedDomainKey) as Resource.Interfaces.Domains.ImpnDomainRow;

                    if(relatedDomain != null)
                    {
                        // A pattern tied to a field goes to that field and all of its crop zones
                        // with no geometry test.
                        domainsToBackfill.Add(guidancePatternRow.RelatedDomainKey);

                        foreach(var cropZone in (relatedDomain as FieldRow).GetCropZoneRows())
                        {
                            domainsToBackfill.Add(cropZone.Key);
                        }
                    }
                    else
                    {
                        relatedDomain = ResourceDataSet.Farm.FindByFarmKey(guidancePatternRow.RelatedDomainKey) as Resource.Interfaces.Domains.ImpnDomainRow;

                        if (relatedDomain != null)
                        {
                            // A pattern tied to a farm reaches only the fields whose boundary
                            // intersects the pattern's line, plus their crop zones.
                            foreach (var field in (relatedDomain as FarmRow).GetFieldRows())
                            {
                                if (DoesGuidanceIntersectField(guidancePatternRow, field))
                                {
                                    domainsToBackfill.Add(field.Key);
                                    foreach (var cropZone in field.GetCropZoneRows())
                                    {
                                        domainsToBackfill.Add(cropZone.Key);
                                    }
                                }
                            }
                        }
                        else
                        {
                            relatedDomain = ResourceDataSet.Business.FindByBusinessKey(guidancePatternRow.RelatedDomainKey) as Resource.Interfaces.Domains.ImpnDomainRow;

                            if (relatedDomain != null)
                            {
                                // A business-level pattern is tested against every field of every
                                // farm of that business in the same way.
                                foreach (var farm in (relatedDomain as BusinessRow).GetFarmRows())
                                {
                                    foreach (var field in farm.GetFieldRows())
                                    {
                                        if (DoesGuidanceIntersectField(guidancePatternRow, field))
                                        {
                                            domainsToBackfill.Add(field.Key);
                                            foreach (var cropZone in field.GetCropZoneRows())
                                            {
                                                domainsToBackfill.Add(cropZone.Key);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }       

                    // Keys without a card field, such as crop zones not published as fields, are
                    // skipped by the null check.
                    foreach (var backfillDomainKey in domainsToBackfill)
                    {
                        var versaField = this._versaExporter.GetVersaField(backfillDomainKey);

                        if (versaField != null)
                        {
                            AgLVObjMgmtField objField = this._versaExporter.Card.FindObject(versaField.ObjectID, AgLVObjectType.Grower_s_Field) as AgLVObjMgmtField;

                            // Each target field gets its own group file holding this one pattern,
                            // registered on the card after the pattern is added.
                            AgLVSetupPatternGroupFile groupPatterns = new AgLVSetupPatternGroupFile(objField);

                            AddGuidancePatternForField(groupPatterns, objField, guidancePatternRow, diagnostics);

                            this._versaExporter.Card.AddPatternGroupFile(groupPatterns, this._versaExporter.ErrorList);
                        }
                    }
                }
            }
        }

        private static bool DoesGuidanceIntersectField(mpnResourceDataSet.GuidancePatternRow guidanceRow, Resource.Interfaces.Domains.ImpnDomainRow field)
        {
            // The pattern is parsed from its XML details on every call.
            var guidance = mpnGuidancePattern.FromXml(guidanceRow.Details);
            TorraNor.Geometry.mpnCurve guidanceLine = null;

            // AB and pivot patterns are tested through their AB line and curves through the curve
            // itself. Any other type counts as not intersecting.
            switch (guidance.GuidancePatternType)
            {
                case mpnGuidancePatternType.ABLine:
                    guidanceLine = (guidance as mpnABGuidancePattern).GetABLine();
                    break;
                case mpnGuidancePatternType.Curve:
                    guidanceLine = (guidance as mpnCurveGuidancePattern).Curve;
                    break;
                case mpnGuidancePatternType.Pivot:
                    guidanceLine = (guidance as mpnPivotGuidancePattern).GetABLine();
                    break;
                default:
                    return false;
            }

            // A missing line, boundary or geometry also counts as not intersecting.
            if (guidanceLine != null && field.Boundary != null && field.Boundary.Geometry != null)
            {
                return field.Boundary.Geometry.Intersects(guidanceLine);
            }

            return false;
        }

        private void AddGuidancePatternsForDomainHierarchy(Guid versaFieldKey, Guid fieldKey, Guid farmKey, Guid growerKey, Utilities.mpnDiagnostics diagnostics)
        {
            // versaFieldKey is the key the card field was created under, while fieldKey, farmKey
            // and growerKey choose which pattern rows apply.
            var versaField = _versaExporter.GetVersaField(versaFieldKey);
            AgLVObjMgmtField objField = _versaExporter.Card.FindObject(versaField.ObjectID, AgLVObjectType.Grower_s_Field) as AgLVObjMgmtField;
            AgLVSetupPatternGroupFile groupPatterns = new AgLVSetupPatternGroupFile(objField);

            // Patterns attached at any of the three levels are included, so a farm-wide pattern
            // appears for each of its fields.
            foreach(var guidancePatternRow in ResourceDataSet.GuidancePattern.Where(row => row.RelatedDomainKey == fieldKey || row.RelatedDomainKey == farmKey || row.RelatedDomainKey == growerKey))
            {
                 AddGuidancePatternForField(groupPatterns, objField, guidancePatternRow, diagnostics);
            }

            // The group file is added even when no pattern matched the hierarchy.
            _versaExporter.Card.AddPatternGroupFile(groupPatterns, _versaExporter.ErrorList);
        }

        private static string GetGuidanceFieldKey(mpnResourceDataSet.GuidancePatternRow guidance, AgLVObjMgmtField versaField)
        {
            // The two strings are concatenated with no separator: the pattern key's text followed
            // by the card field's ObjectID.
            return guidance.GuidancePatternKey.ToString() + versaField.ObjectID.ToString();
        }

        private void AddGuidancePatternForField(AgLVSetupPatternGroupFile versaGroupPatterns, AgLVObjMgmtField versaField, mpnResourceDataSet.GuidancePatternRow guidancePatternRow, Utilities.mpnDiagnostics diagnostics)
        {
            var key = GetGuidanceFieldKey(guidancePatternRow, versaField);

            // An already-exported pattern and card field pair is skipped, so a second path
            // reaching the same field adds nothing to the group.
            if (!_exportedFieldGuidancePatterns.Contains(key))
            {
                AgLVSetupPatternFile patternFile = new AgLVSetupPatternFile(versaField);

                patternFile.Description = guidancePatternRow.Name;

                // The pattern type read from the XML decides which Versa pattern data is built
                // below.
                var guidancePattern = mpnGuidancePattern.FromXml(guidancePatternRow.Details);              

                switch (guidancePattern.GuidancePatternType)
                {
                    case mpnGuidancePatternType.ABLine:
                        AgLVSetupPatternDataABLine abLine = new AgLVSetupPatternDataABLine();
                        // Only the first two points of the AB line are used as its A and B ends,
                        // with zero height.
                        var abPoints = (guidancePattern as mpnABGuidancePattern).GetABLine().ToList();
                        var point1 = new AgLVGeodeticPoint(abPoints[0].Longitude, abPoints[0].Latitude, 0);
                        var point2 = new AgLVGeodeticPoint(abPoints[1].Longitude, abPoints[1].Latitude, 0);
                        abLine.SetLineValues(point1, point2, _versaExporter.ErrorList);
                        patternFile.SetPatternData(abLine, _versaExporter.ErrorList);
                        break;
                    // A-plus patterns are reported as unsupported and the method returns, so no
                    // key is recorded and the same message can recur for other fields.
                    case mpnGuidancePatternType.APlus:
                        diagnostics.Add(Utilities.mpnDiagnosticType.Information, "Pattern Type A Plus is not supported on AgLeader Versa: " + guidancePatternRow.Name, string.Empty, string.Empty);
                        return;
                    case mpnGuidancePatternType.Curve:
                        AgLVSetupPatternDataCurve curve = new AgLVSetupPatternDataCurve();
                        // Every curve point is copied in order, each with zero height.
                        var curvePoints = (guidancePattern as mpnCurveGuidancePattern).Curve.ToList();
                        foreach (var curvePoint in curvePoints)
                        {
                            AgLVGeodeticPoint point = new AgLVGeodeticPoint(curvePoint.Longitude, curvePoint.Latitude, 0);
                            curve.AddCurvePoint(point, _versaExporter.ErrorList);
                        }
                        patternFile.SetPatternData(curve, _versaExporter.ErrorList);
                        break;
                    case mpnGuidancePatternType.Pivot:
                        AgLVSetupPatternDataPivot pivot = new AgLVSetupPatternDataPivot();

                        mpnPivotGuidancePattern pivotPattern = guidancePattern as mpnPivotGuidancePattern;

                        // The pivot is described by the two points of its AB line, its center and
                        // its radius.
                        var pivotPoints = pivotPattern.GetABLine().ToList();

                        var pivotPoint1 = new AgLVGeodeticPoint(pivotPoints[0].Longitude, pivotPoints[0].Latitude, 0);
                        var pivotPoint2 = new AgLVGeodeticPoint(pivotPoints[1].Longitude, pivotPoints[1].Latitude, 0);
                        var pivotCenter = new AgLVGeodeticPoint(pivotPattern.Center.Longitude, pivotPattern.Center.Latitude, 0);

                        pivot.SetPivotValues(pivotPoint1, pivotPoint2, pivotCenter, pivotPattern.Radius, _versaExporter.ErrorList);

                        // Any option other than the two directions, including Undefined, maps to
                        // an undefined pivot direction.
                        switch (pivotPattern.Options)
                        {
                            case mpnGuidancePatternOption.Clockwise:
                                pivot.PivotDirection = AgLVPatternPivotDirection.Clockwise;
                                break;
                            case mpnGuidancePatternOption.Counterclockwise:
                                pivot.PivotDirection = AgLVPatternPivotDirection.Counterclockwise;
                                break;
                            case mpnGuidancePatternOption.Undefined:
                            default:
                                pivot.PivotDirection = AgLVPatternPivotDirection.Undefined;
                                break;
                        }

                        patternFile.SetPatternData(pivot, _versaExporter.ErrorList);
                        break;
                    // Spiral patterns are reported as unsupported and return before anything is
                    // added to the card.
                    case mpnGuidancePatternType.Spiral:
                        diagnostics.Add(Utilities.mpnDiagnosticType.Information, "Pattern Type Spiral is not supported on AgLeader Versa: " + guidancePatternRow.Name, string.Empty, string.Empty);
                        return;
                }

                // The file returned by the card, not the local one, is what the group references.
                var addedPatternFile = _versaExporter.Card.AddPatternFile(patternFile, _versaExporter.ErrorList);

                versaGroupPatterns.AddPatternFile(addedPatternFile, _versaExporter.ErrorList);

                // The key is recorded only after the file is on the card, so unsupported types
                // never mark a pair as exported.
                _exportedFieldGuidancePatterns.Add(GetGuidanceFieldKey(guidancePatternRow, versaField));
            }
        }

        private static string GetSafeName(string name, Utilities.mpnUniqueNameFactory factory)
        {
            // Keeps at most the first 20 characters; a 25-character name keeps its first 20, and
            // shorter names pass unchanged.
            var adjustedName = name.Substring(0, name.Length > 20 ? 20 : name.Length);

            if (factory != null)
            {
                // The factory may alter the truncated name to keep it unique; a null factory
                // leaves it as truncated.
                adjustedName = factory.GetUniqueName(adjustedName);
            }
            return adjustedName;
        }
        //================================================================================

        public void Dispose()
        {
            // Standard dispose pattern; SuppressFinalize has no effect since no finalizer is
            // declared, but it keeps the pattern complete for subclasses.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The exporter is read-only and set in the constructor, and disposing only clears its
            // card reference.
            if (disposing && _versaExporter != null)
            {
                _versaExporter.Card = null;
            }
        }
        #endregion Methods
    }
}
