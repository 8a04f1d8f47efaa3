/*
 * Writes growers, farms, fields, crop zones, products, product mixes, operators, guidance lines,
 * prescriptions and variety zones from the resource and product data sets onto a CNH Voyager 2
 * setup card through the card SDK, then saves the card. BeginPublishCore must run first: it
 * creates the output folder, the name factories and the opened card that every later step writes
 * into. PublishResourcesCore and PublishWorkItemCore then add objects, and EndPublishCore writes
 * the card only if one of them finished without an exception. Dictionaries keyed by resource Guids
 * remember every SDK object already created, so repeated calls reuse growers, farms, fields and
 * products instead of duplicating them, and later steps (farms, mixes, guidance, prescriptions,
 * variety zones) find their parent objects there. Each publish step catches its own exceptions and
 * returns them as diagnostics instead of throwing.
 */
using System.IO;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Collections.Generic;
    using global::CNHVoyager2;
    using log4net;
    using TorraNor.UOM;
    using mpnProductForm = TorraNor.Utilities.Data.mpnProductForm;
    using GeoAPI.Geometries;
    using TorraNor.LandeFen.CardManager;
    using TorraNor.GIS.Data;
    using TorraNor.GIS.GuidancePatterns;
    using TorraNor.Resource.Data;
    using TorraNor.Resource.Interfaces.Domains;
    using TorraNor.Resource.Interfaces;
    using TorraNor.Utilities;
    using TorraNor.Utilities.Strings;

    public partial class BaseCardWriter : mpnCardWriter, IDisposable
    {
        /// <summary>
        /// Only the resource and work-item publish steps write to this log; failures in the other
        /// steps go only into the returned diagnostics.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// SDK card object filled in by BeginPublishCore; it is null before that and again after
        /// Dispose, so every card operation depends on BeginPublishCore having succeeded.
        /// </summary>
        private ICNHV2SetupCard _card;
        /// <summary>
        /// Maps each exported business key to its SDK grower, so AddGrower creates one grower per
        /// business and AddFarm can find a farm's parent grower by BusinessKey.
        /// </summary>
        private Dictionary<Guid, ICNHV2SetupGrower> _cnhGrowers;
        private Dictionary<Guid, ICNHV2SetupFarm> _cnhFarms;
        /// <summary>
        /// Looked up both by field key and by crop zone key (AddRx, the guidance code and the
        /// variety-zone code try either), because a card field can stand for a whole field or a
        /// single crop zone.
        /// </summary>
        private Dictionary<Guid, ICNHV2SetupField> _cnhFields;
        /// <summary>
        /// Holds only plain, non-mix products keyed by product key; protected so derived code can
        /// reach the SDK product, as GetProductSUID does.
        /// </summary>
        protected Dictionary<Guid, ICNHV2SetupProduct> _cnhProducts;
        /// <summary>
        /// Product keys of mixes already placed on the card; HashSet.Add returning false is how
        /// AddProductMixes skips a mix seen in an earlier pass.
        /// </summary>
        private readonly HashSet<Guid> _cnhProductMixes = new HashSet<Guid>();
        /// <summary>
        /// One factory per kind of name, so uniqueness is kept within growers, farms, fields,
        /// products, guidance lines and operators separately; all are recreated on each
        /// BeginPublishCore.
        /// </summary>
        private mpnUniqueNameFactory _uniqueGrowerNameFactory;
        private mpnUniqueNameFactory _uniqueFarmNameFactory;
        private mpnUniqueNameFactory _uniqueFieldNameFactory;
        private mpnUniqueNameFactory _uniqueProductNameFactory;
        private mpnUniqueNameFactory _uniqueGuidanceNameFactory;
        private mpnUniqueNameFactory _uniqueOperatorNameFactory;
        /// <summary>
        /// Set only when a resource or work-item pass finishes without an exception; EndPublishCore
        /// calls WriteCard only when it is true.
        /// </summary>
        private bool _hasSomethingToExport;
        /// <summary>
        /// Guards AddOperators so operators go on the card once, even though both
        /// PublishResourcesCore and PublishWorkItemCore can call it.
        /// </summary>
        private bool _operatorsAdded;

        /// <summary>
        /// Only the four lookup dictionaries are created here; the card and the name factories wait
        /// for BeginPublishCore.
        /// </summary>
        public BaseCardWriter(Guid key, string outputPath, mpnVRAWriterConfiguration configuration, mpnResourceDataSet resourceDataSet, mpnProductDataSet productDataSet, mpnCardManager manager) : base(key, outputPath, configuration, resourceDataSet, productDataSet, manager)
        {
            _cnhGrowers = new Dictionary<Guid, ICNHV2SetupGrower>();
            _cnhFarms = new Dictionary<Guid, ICNHV2SetupFarm>();
            _cnhFields = new Dictionary<Guid, ICNHV2SetupField>();
            _cnhProducts = new Dictionary<Guid, ICNHV2SetupProduct>();
        }

        /// <summary>
        /// Returns a fresh capabilities object on every read; AddVarietyLocatorLayer uses its
        /// DefaultCellSizeInMeters when the configuration gives no positive cell size.
        /// </summary>
        protected override mpnCardWriterCapabilities CapabilitiesCore
        {
            get
            {
                return new mpnCardWriterCapabilities();
            }
        }

        protected override mpnDiagnostics BeginPublishCore()
        {
            var diagnostics = new mpnDiagnostics();
            try
            {
                // Directory.CreateDirectory succeeds when the folder already exists and also
                // creates missing parent folders.
                System.IO.Directory.CreateDirectory(OutputPath);

                // Get the unique name helpers going
                _uniqueGrowerNameFactory = new mpnUniqueNameFactory(18);
                // Each name kind gets its own factory, and each factory is replaced on every
                // BeginPublishCore, so name uniqueness starts over for each card.
                _uniqueFarmNameFactory = new mpnUniqueNameFactory(18);
                _uniqueFieldNameFactory = new mpnUniqueNameFactory(18);
                _uniqueProductNameFactory = new mpnUniqueNameFactory(18);
                _uniqueGuidanceNameFactory = new mpnUniqueNameFactory(18);
                _uniqueOperatorNameFactory = new mpnUniqueNameFactory(18);

                // create the CNH card from the SDK DLL
                CNHV2ClassFactory.CreateInstanceLic(Globals.LicenseKey, ref _card);
                // The SDK call fills _card through its ref parameter and OpenCard binds it to
                // OutputPath. If either throws, the error becomes a diagnostic and _card can stay
                // null, so later steps then fail inside their own try blocks.
                _card.OpenCard(OutputPath);
            }
            catch (Exception ex)
            {
                diagnostics.Add(mpnDiagnosticType.Error, ex.Message, "CNH Card Writer", "BeginPublishCore");
            }

            return diagnostics;
        }

        protected override mpnDiagnostics PublishResourcesCore()
        {
            var diagnostics = new mpnDiagnostics();
            try
            {
                // Operators are optional and depend on the export flags; AddOperators itself
                // prevents a second run.
                if (Configuration.ExportResourceTypes.HasFlag(mpnVRAExportResourceTypes.Operators))
                {
                    AddOperators();
                }

                // Products go on first and unconditionally; with no argument AddProducts picks
                // rows by the AgChem, Variety and RunnableProducts flags itself.
                AddProducts();

                if (Configuration.ExportResourceTypes.HasFlag(mpnVRAExportResourceTypes.Domains))
                {
                    // Without a work item AddDomains walks every exportable business, farm and
                    // field. The farm and field counts reported next cover everything this writer
                    // has added so far, not only this pass.
                    AddDomains(diagnostics);

                    diagnostics.Add(mpnDiagnosticType.Flag, "{0} farms exported".FormatWith(_cnhFarms.Count));
                    diagnostics.Add(mpnDiagnosticType.Flag, "{0} fields exported".FormatWith(_cnhFields.Count));

                    // Runs after AddDomains because guidance patterns are attached only to fields
                    // and crop zones already in _cnhFields.
                    AddGuidancePatterns();
                }

                // Reached only if nothing above threw, so a failed pass leaves the flag unchanged.
                _hasSomethingToExport = true;
            }
            catch (Exception ex)
            {
                diagnostics.Add(mpnDiagnosticType.Error, ex.Message, "CNH Card Writer", "PublishResourcesCore", ex);
                logger.Error(ex.Message);
            }

            return diagnostics;
        }

        protected override mpnDiagnostics PublishWorkItemCore(mpnVRAWorkItem item)
        {
            var diagnostics = new mpnDiagnostics();
            try
            {
                // Prescription products must be on the card before AddRx so their rates can refer
                // to them; AddProducts skips products already added.
                foreach (var vraRx in item.Prescriptions)
                {
                    AddProducts(vraRx.Products);
                }

                // Adds only the grower, farm and field or crop zone above this item's domain, and
                // writes the grower and farm names used on the card back onto the item.
                AddDomains(diagnostics, item);
                // Called after AddDomains so the item's field or crop zones are already in
                // _cnhFields.
                AddGuidancePatterns(item.DomainKey);

                foreach (var vraRx in item.Prescriptions)
                {
                    // AddRx throws when the domain was not added as a card field, which ends the
                    // whole item and is reported by the catch below; failures on single products
                    // are caught inside AddRx instead.
                    AddRx(vraRx, item.DomainKey, diagnostics);
                }

                if (Configuration.ExportResourceTypes.HasFlag(mpnVRAExportResourceTypes.Operators))
                {
                    AddOperators();
                }

                _hasSomethingToExport = true;
            }
            catch (Exception ex)
            {
                diagnostics.Add(mpnDiagnosticType.Error, ex.Message, GetDiagnosticContextFromWorkItem(item),
                    "PublishWorkItemCore", ex);
                logger.Error(ex.Message);
            }

            return diagnostics;
        }

        protected override mpnDiagnostics EndPublishCore()
        {
            var diagnostics = new mpnDiagnostics();

            try
            {
                // If no publish step finished, WriteCard is never called and nothing is saved.
                if (_hasSomethingToExport)
                {
                    _card.WriteCard();
                }
            }
            catch (Exception ex)
            {
                // The exception travels with the diagnostic while the message stays generic.
                diagnostics.Add(mpnDiagnosticType.Error, "Error writing card.", string.Empty, string.Empty,
                    ex);
            }

            return diagnostics;
        }

        #region CNH Exporting

        /// <summary>
        /// With a work item only the hierarchy above the item's domain is added; without one every
        /// exportable business, farm and field is added, shaped by PublishFieldRule. Growers are
        /// always added before farms because AddFarm looks up its grower by BusinessKey.
        /// </summary>
        private void AddDomains(mpnDiagnostics diagnostics, mpnVRAWorkItem item = null)
        {
            if (item != null)
            {
                mpnResourceDataSet.BusinessRow businessRow = null;
                mpnResourceDataSet.FarmRow farmRow = null;
                mpnResourceDataSet.FieldRow fieldRow = null;
                // The domain key may name a crop zone or a field, so the crop zone table is tried
                // first and the field table second; if neither matches, domain is null, neither
                // branch below runs and nothing is added.
                ImpnDomain domain = ResourceDataSet.CropZone.FindByCropZoneKey(item.DomainKey);
                if (domain == null)
                {
                    domain = ResourceDataSet.Field.FindByFieldKey(item.DomainKey);
                }
                if (domain is ImpnField)
                {
                    // A field's parent is its farm and the farm's parent is its business, hence
                    // two Parent steps here and three for a crop zone below.
                    businessRow = domain.Parent.Parent as mpnResourceDataSet.BusinessRow;
                    farmRow = domain.Parent as mpnResourceDataSet.FarmRow;
                    fieldRow = domain as mpnResourceDataSet.FieldRow;
                    
                    AddGrower(businessRow, item);
                    AddFarm(farmRow , item);
                    AddField(diagnostics, fieldRow, item, FieldNameRule.FieldName);
                }
                else if(domain is ImpnCropZone)
                {
                    businessRow= domain.Parent.Parent.Parent as mpnResourceDataSet.BusinessRow;
                    farmRow = domain.Parent.Parent as mpnResourceDataSet.FarmRow;
                    fieldRow= domain.Parent as mpnResourceDataSet.FieldRow;

                    AddGrower(businessRow, item);
                    AddFarm(farmRow, item);
                    // The crop zone row itself, not its field, is passed to AddField, so the card
                    // entry belongs to the crop zone.
                    AddField(diagnostics, domain as mpnResourceDataSet.CropZoneRow, item, FieldNameRule.FieldName);
                }
            }
            else
            {
                foreach (mpnResourceDataSet.BusinessRow row in ResourceDataSet.Business.Rows)
                {
                    // Businesses and farms are filtered by the exportable checks; fields are only
                    // filtered through their crop zones below.
                    if (IsGrowerExportable(row))
                    {
                        AddGrower(row, item);

                        foreach (mpnResourceDataSet.FarmRow farm in row.GetFarmRows())
                        {
                            if (IsFarmExportable(farm))
                            {
                                AddFarm(farm, item);

                                foreach (var field in farm.GetFieldRows())
                                {
                                    // Crop zones are filtered by the configured crop and commodity
                                    // keys, so the counts below only see matching zones.
                                    var cropZones = field.GetFilteredCropZones(Configuration.CropKeyFilter, Configuration.CommodityKeyFilter);

                                    // With this rule, no matching zone exports the field itself,
                                    // exactly one exports that zone in place of the field, and
                                    // several export the field plus each zone under the
                                    // FarmNameAndCropZone naming rule. For example, with matching
                                    // zones A and B, AddField runs three times: the field, then A,
                                    // then B.
                                    if (Configuration.PublishFieldRule == mpnVRAWriterConfiguration.FieldPublicationRule.ExportOnlyOnCropZoneCountEqualsSingle)
                                    {
                                        if (cropZones.Count() == 0)
                                        {
                                            AddField(diagnostics, field, item, FieldNameRule.FieldName);
                                        }
                                        else if (cropZones.Count() == 1)
                                        {
                                            AddField(diagnostics, cropZones.First(), item, FieldNameRule.FieldName);
                                        }
                                        else
                                        {
                                            AddField(diagnostics, field, item, FieldNameRule.FieldName);

                                            foreach (var z in cropZones)
                                            {
                                                AddField(diagnostics, z, item, FieldNameRule.FarmNameAndCropZone);
                                            }
                                        }
                                    }
                                    else if (Configuration.PublishFieldRule == mpnVRAWriterConfiguration.FieldPublicationRule.ExportOnlyOnFieldRow)
                                    {
                                        // The field is exported alone and its crop zones are
                                        // ignored.
                                        AddField(diagnostics, field, item, FieldNameRule.FieldName);
                                    }
                                    else if (Configuration.PublishFieldRule == mpnVRAWriterConfiguration.FieldPublicationRule.ExportOnlyOnCropZoneRow)
                                    {
                                        // Only crop zones are exported, so a field with no
                                        // matching zone puts nothing on the card.
                                        foreach (var z in cropZones)
                                        {
                                            AddField(diagnostics, z, item, FieldNameRule.FieldNameAndCropZone);
                                        }
                                    }
                                    else
                                    {
                                        // An unrecognized rule adds one error per field, and the
                                        // loops keep going.
                                        diagnostics.Add(mpnDiagnosticType.Error, string.Format("The PublishFieldRule's value is unrecognized {0}", Configuration.PublishFieldRule), "");
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates the SDK grower once per business key, with a fresh SUID and a truncated unique
        /// name; later calls reuse it. When a work item is given, its GrowerName becomes the name
        /// used on the card, which can differ from the business name after truncation or
        /// de-duplication.
        /// </summary>
        private void AddGrower(mpnResourceDataSet.BusinessRow grower, mpnVRAWorkItem item)
        {
            if (!_cnhGrowers.ContainsKey(grower.Key))
            {
                var name = GetSafeName(grower.Name, _uniqueGrowerNameFactory);
                ICNHV2SetupGrower setupGrower;
                var growerSUID = V2_SUID.GenerateSUID();

                // The SDK returns the new grower through the out parameter, and the generated SUID
                // identifies it on the card.
                _card.SetupGrowerCollection.NewSetupGrower(out setupGrower, growerSUID);
                setupGrower.Name = name;
                _cnhGrowers.Add(grower.Key, setupGrower);
            }

            if (item != null)
            {
                item.GrowerName = _cnhGrowers[grower.Key].Name;
            }
        }

        /// <summary>
        /// Follows the same once-per-key pattern as AddGrower. The farm's grower must already be in
        /// _cnhGrowers; if AddGrower has not run for farm.BusinessKey, the dictionary indexer
        /// throws KeyNotFoundException.
        /// </summary>
        private void AddFarm(mpnResourceDataSet.FarmRow farm, mpnVRAWorkItem item)
        {
            if (!_cnhFarms.ContainsKey(farm.Key))
            {
                var name = GetSafeName(farm.Name, _uniqueFarmNameFactory);
                var grower = _cnhGrowers[farm.BusinessKey];
                ICNHV2SetupFarm setupFarm;
                var farmSUID = V2_SUID.GenerateSUID();

                _card.SetupFarmCollection.NewSetupFarm(out setupFarm, farmSUID);
                setupFarm.Name = name;
                setupFarm.SetupGrower = grower;
                _cnhFarms.Add(farm.Key, setupFarm);
            }

            if (item != null)
            {
                // The item receives the card's farm name, truncated and de-duplicated, not the raw
                // farm name.
                item.FarmName = _cnhFarms[farm.Key].Name;
            }
        }

        /// <summary>
        /// Maps one polygon onto the field's boundary: the exterior ring becomes an included area
        /// and every interior ring becomes an excluded area, so holes in the polygon stay holes on
        /// the card.
        /// </summary>
        private void AddPolygon(ICNHV2SetupField cnhField, IPolygon torraNorPolygon)
        {

            ICNHV2SetupBoundaryPolygon cnhPoly = cnhField.SetupBoundary.NewSetupBoundaryPolygon(CNHV2PolygonType.SPC_ctIncluded);
            ExportPolygonVertices(cnhPoly, torraNorPolygon.ExteriorRing.Coordinates);

            foreach (ILineString ring in torraNorPolygon.InteriorRings)
            {
                ICNHV2SetupBoundaryPolygon cnhInteriorSPC = cnhField.SetupBoundary.NewSetupBoundaryPolygon(CNHV2PolygonType.SPC_ctExcluded);
                ExportPolygonVertices(cnhInteriorSPC, ring.Coordinates);
            }

        }

        /// <summary>
        /// Appends the ring's coordinates in order, passing Y before X as every NewPoint call in
        /// this class does. No vertex is skipped, so a closed ring's repeated first point is passed
        /// on as well.
        /// </summary>
        private void ExportPolygonVertices(ICNHV2SetupBoundaryPolygon cnhPolygon, ICoordinate[] coordinates)
        {

            ICNHV2SpatialPointColl points = cnhPolygon.SpatialPolygon.SpatialPointCollection;
            ICNHV2SpatialPoint aNewPoint = null;

            foreach (var coordinate in coordinates)
            {
                points.NewPoint(coordinate.Y, coordinate.X, ref aNewPoint);
            }
        }

        /// <summary>
        /// Scans every crop zone row and counts those whose FieldKey equals the field's key; it
        /// ignores the crop and commodity filters that AddDomains applies, and returns 0 for a
        /// field with no crop zones.
        /// </summary>
        private int GetCropZoneCount(mpnResourceDataSet.FieldRow field)
        {
            int count = 0;
            foreach (var row in ResourceDataSet.CropZone.Rows)
            {
                if (((mpnResourceDataSet.CropZoneRow)row).FieldKey == field.Key)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Adds prescribed products from single rx if it is passed in otherwise this function 
        /// adds all products based on the ExportResourceTypes flags
        /// </summary>
        private void AddProducts(mpnVRAPrescribedProducts rxProducts = null)
        {
            // Rows are collected first and written in a second loop, so mixes can be held back
            // until their components exist on the card.
            var desiredProductRows = new List<mpnProductDataSet.ProductsRow>();

            if (rxProducts != null)
            {
                foreach (var rxProduct in rxProducts)
                {
                    // Prescribed products with no matching product row are dropped without a
                    // diagnostic.
                    var dbRow = GetProductsRowFromPrescribedProduct(rxProduct);
                    if (dbRow != null)
                    {
                        desiredProductRows.Add(dbRow);
                    }
                }
            }
            else
            {
                // The tests run in the order AgChem, Variety, RunnableProducts and the first match
                // adds the row, so each row is added at most once here. With RunnableProducts set,
                // every row the first two tests did not take is added, including mixes and rows
                // with no category.
                foreach (mpnProductDataSet.ProductsRow productsRow in ProductDataSet.Products.Rows)
                {
                    // go through the product in the resource database and find those that are runnable agchem and runnable variety
                    if (Configuration.ExportResourceTypes.HasFlag(mpnVRAExportResourceTypes.AgChem) &&
                        productsRow.ProductCategoriesRow != null &&
                        productsRow.ProductCategoriesRow.ProductType == mpnProductType.Agchem)
                    {
                        desiredProductRows.Add(productsRow);
                    }
                    else if (Configuration.ExportResourceTypes.HasFlag(mpnVRAExportResourceTypes.Variety) &&
                             productsRow.ProductCategoriesRow != null &&
                             productsRow.ProductCategoriesRow.ProductType == mpnProductType.Variety)
                    {
                        desiredProductRows.Add(productsRow);
                    }
                    else if (Configuration.ExportResourceTypes.HasFlag(mpnVRAExportResourceTypes.RunnableProducts))
                    {
                        // then this must be a variety or agchem that we haven't seen before
                        // so put it on our list
                        desiredProductRows.Add(productsRow);
                    }

                    // PartProduct (included on list of product because they were the constituents of a product mix)
                    // will be added later if they were added as part of a mix
                }
            }

            // now put these products on the card
            var cnhProducts = _card.SetupProductCollection;
            // Mixes wait here until all plain products in this batch are written, because a mix
            // finds its components in _cnhProducts.
            var productMixes = new List<mpnProductDataSet.ProductsRow>();

            foreach (var prodRow in desiredProductRows)
            {
                // don't add product mixes yet -
                // save these for later when their mix components go on the card
                if (prodRow.ProductCategoriesRow != null && 
                    prodRow.ProductCategoriesRow.ProductType == mpnProductType.ProductMix)
                {
                    productMixes.Add(prodRow);
                    continue;
                }

                // add the products to the CNH card
                if (_cnhProducts.ContainsKey(prodRow.ProductKey))
                {
                    continue;
                }

                ICNHV2SetupProduct setupProduct = null;
                var SUID = V2_SUID.GenerateSUID();
                cnhProducts.NewSetupProduct(ref setupProduct, SUID);
                // The name is truncated to 18 characters and made unique among products; the
                // manufacturer name below is only truncated, because null is passed as the
                // factory.
                setupProduct.Name = GetSafeName(prodRow.Name, _uniqueProductNameFactory);
                setupProduct.Form = GetCNHProductForm(prodRow);
                setupProduct.Usage = GetProductUsage(prodRow);
                setupProduct.IsMix = false;
                if (prodRow.ManufacturerRow != null)
                {
                    setupProduct.Manufacturer = GetSafeName(prodRow.ManufacturerRow.Name, null);
                }

                // CropID is assigned only for these seed-type forms; for other forms it is not set
                // here.
                if (setupProduct.Form == CNHV2ProductForm.PF_BulkSeed ||
                    setupProduct.Form == CNHV2ProductForm.PF_Anhydrous ||
                    setupProduct.Form == CNHV2ProductForm.PF_Seed)
                {
                    // IF its a seed - join the product to a crop
                    // IF its a chemical - null means its included in all prescriptions - not related to this customer
                    setupProduct.CropID = FindCNHCropID(prodRow);
                }

                // only set the EPANumber field if its non empty - can't set it to ""
                // default is too important to take empty
                if (!prodRow.IsEPARegistrationIDNull() && prodRow.EPARegistrationID.IsNotNullOrEmpty())
                {
                    setupProduct.EPANumber = prodRow.EPARegistrationID;
                }

                // save this for use later
                if (!_cnhProducts.ContainsKey(prodRow.ProductKey))
                {
                    _cnhProducts.Add(prodRow.ProductKey, setupProduct);
                }
            }

            // Called last so every plain product of this batch is in _cnhProducts when mix
            // components are resolved.
            AddProductMixes(cnhProducts, productMixes);
        }

        /// <summary>
        /// This function needs to be called once all the component products have been put in the cnhProduct list
        /// </summary>
        private void AddProductMixes(ICNHV2SetupProductColl cnhProducts,
            List<mpnProductDataSet.ProductsRow> productMixes)
        {
            // go through product mixes and add the component products to the mix
            ICNHV2SetupProduct setupProduct = null;
            // setupProduct is declared outside the loop and refilled by NewSetupProduct for each
            // mix, so each iteration works on its own new SDK product.
            foreach (var mixProduct in productMixes)
            {
                if (!_cnhProductMixes.Add(mixProduct.ProductKey))
                {
                    continue;
                }

                //put product mix on card first
                // add the products to the CNH card
                var SUID = V2_SUID.GenerateSUID();
                cnhProducts.NewSetupProduct(ref setupProduct, SUID);
                setupProduct.Name = GetSafeName(mixProduct.Name, _uniqueProductNameFactory);
                // Unlike a plain product, a mix's manufacturer name is neither truncated nor made
                // unique, a missing manufacturer becomes an empty string, and no Usage or CropID
                // is set.
                setupProduct.Manufacturer = mixProduct.ManufacturerRow != null
                    ? mixProduct.ManufacturerRow.Name
                    : string.Empty;
                setupProduct.Form = GetCNHProductForm(mixProduct);
                setupProduct.IsMix = true;
                if (!mixProduct.IsEPARegistrationIDNull() && mixProduct.EPARegistrationID.IsNotNullOrEmpty())
                {
                    setupProduct.EPANumber = mixProduct.EPARegistrationID;
                }

                // add component product names and amounts to the product mix
                foreach (var componentProduct in ProductDataSet.ProductLotMembers.Where(item => item.ParentProductLotKey == mixProduct.DefaultProductLot.ProductLotKey))
                {
                    // Components are the lot members whose parent lot is the mix's default lot;
                    // each member's child lot leads to the component product's key.
                    var componentProdKey = componentProduct.ProductLotsRowByProductLot_ChildProductLotMember.Product.ProductKey;
                    // The SUID stays empty when the component was never added as a plain product.
                    var cnhProductSUID = string.Empty;
                    if (_cnhProducts.ContainsKey(componentProdKey))
                    {
                        cnhProductSUID = _cnhProducts[componentProdKey].SUID;
                    }

                    // The component is attached through the SDK product whose SUID matches, found
                    // by scanning every product on the card.
                    foreach (var product in _cnhProducts.Values)
                    {
                        if (product.SUID == cnhProductSUID)
                        {
                            //Conversion the ML/CC rate from product lot members to what's defaulted for the CNH product form below
                            mpnUnits formUnits = mpnUnits.None;
                            // The component's rate unit depends on its form: liquids start from
                            // Minutes and solids from Pounds, each combined with Ounces by GetUOM;
                            // any other form starts from None.
                            if (product.Form == CNHV2ProductForm.PF_Liquid)
                            {
                                formUnits = mpnUnits.Minutes;
                            }
                            else if (product.Form == CNHV2ProductForm.PF_Solid)
                            {
                                formUnits = mpnUnits.Pounds;
                            }

                            //Pulled straight from CNH ProductForm and Usage to specify 2 digits past the decimal point in the terms of application (lb and oz or lt and dl)
                            mpnUnits mixRate = mpnUnits.Ounces;
                            mpnUnits formRateUnit = mpnUOM.GetUOM(formUnits, mixRate).Unit;
                            mpnUnits lotUnits = mpnUOM.GetUnit(componentProduct.QuantityUnit);
                            // The lot member's quantity is converted from its own unit into that
                            // combined unit, and the result is the component's amount in the mix.
                            double mixQuantityRate = mpnUOMConverter.ConvertUnits(componentProduct.Quantity, lotUnits, formRateUnit);

                            setupProduct.ProductMixComponentCollection.AddComponent(product, mixQuantityRate);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps the product category type to a card usage: Agchem and Other become chemical,
        /// MicroNutrient becomes fertilizer, Variety, Seed and Plant become seed, and Biosolids
        /// becomes biosol; any other type or a missing category gives PU_Unknown.
        /// </summary>
        private CNHV2ProductUsage GetProductUsage(mpnProductDataSet.ProductsRow product)
        {
            if (product.ProductCategoriesRow != null)
            {
                // CNH has no place for micronutrients, treated differently
                var usage = (mpnProductType)product.ProductCategoriesRow.ProductType;
                switch (usage)
                {
                    case mpnProductType.Agchem:
                    case mpnProductType.Other:
                        return CNHV2ProductUsage.PU_Chemical;
                    case mpnProductType.MicroNutrient:
                        return CNHV2ProductUsage.PU_Fertilizer;
                    case mpnProductType.Variety:
                    case mpnProductType.Seed:
                    case mpnProductType.Plant:
                        return CNHV2ProductUsage.PU_Seed;
                    case mpnProductType.Biosolids:
                        return CNHV2ProductUsage.PU_Biosol;
                    default:
                        return CNHV2ProductUsage.PU_Unknown;
                }
            }
            return CNHV2ProductUsage.PU_Unknown;
        }

        /// <summary>
        /// Only Liquid, Powder and Seed have card equivalents, with Powder mapped to solid; every
        /// other form returns PF_Unknown, which later leaves rate conversion with a unit of None.
        /// </summary>
        private CNHV2ProductForm GetCNHProductForm(mpnProductDataSet.ProductsRow product)
        {
            if (product.ProductForm == mpnProductForm.Liquid)
            {
                return CNHV2ProductForm.PF_Liquid;
            }
            if (product.ProductForm == mpnProductForm.Powder)
            {                                          
                return CNHV2ProductForm.PF_Solid;
            }
            if (product.ProductForm == mpnProductForm.Seed)
            {
                // not clear whether CNH uses Seed or BulkSeed for its own concept of seed.
                // Going with Seed for now
                return CNHV2ProductForm.PF_Seed;
            }
            return CNHV2ProductForm.PF_Unknown;
        }

        /// <summary>
        /// Returns the card SUID of a product already on the card, or an empty string when it has
        /// not been added, so callers can test for empty instead of catching.
        /// </summary>
        protected string GetProductSUID(Guid productKey)
        {
            if (_cnhProducts.ContainsKey(productKey))
            {
                return _cnhProducts[productKey].SUID;
            }
            return string.Empty;
        }

        /// <summary>
        /// Lowercases the name and tests substrings in a fixed order, returning the id of the first
        /// one contained; the order matters because one name can contain several keys. For example,
        /// "Yellow Soybeans" becomes "yellow soybeans", contains "soybean" and returns 0 before the
        /// later "beans" test is reached. A name that matches nothing returns 54, the same as a
        /// name containing "none", and a null name throws NullReferenceException.
        /// </summary>
        private int FindCNHCropID(string cropName)
        {
            var defaultCNHCropID = 54;
            if (cropName.ToLower().Contains("soybean"))
            {
                return 0;
            }
            if (cropName.ToLower().Contains("corn"))
            {
                return 1;
            }
            if (cropName.ToLower().Contains("wheat"))
            {
                return 2;
            }
            if (cropName.ToLower().Contains("oats"))
            {
                return 3;
            }
            if (cropName.ToLower().Contains("rye"))
            {
                return 4;
            }
            if (cropName.ToLower().Contains("barley"))
            {
                return 5;
            }
            if (cropName.ToLower().Contains("sorghum"))
            {
                return 6;
            }
            if (cropName.ToLower().Contains("popcorn"))
            {
                return 7;
            }
            if (cropName.ToLower().Contains("beans"))
            {
                return 8;
            }
            if (cropName.ToLower().Contains("corn2"))
            {
                return 9;
            }
            if (cropName.ToLower().Contains("canola"))
            {
                return 10;
            }
            if (cropName.ToLower().Contains("rice"))
            {
                return 11;
            }
            if (cropName.ToLower().Contains("sunflower"))
            {
                return 12;
            }
            if (cropName.ToLower().Contains("maize ccm"))
            {
                return 13;
            }
            if (cropName.ToLower().Contains("maize"))
            {
                return 14;
            }
            if (cropName.ToLower().Contains("grain"))
            {
                return 15;
            }
            if (cropName.ToLower().Contains("alfalfa"))
            {
                return 16;
            }
            if (cropName.ToLower().Contains("barley-fall"))
            {
                return 17;
            }
            if (cropName.ToLower().Contains("barley-spring"))
            {
                return 18;
            }
            if (cropName.ToLower().Contains("beans-adzuki"))
            {
                return 19;
            }
            if (cropName.ToLower().Contains("beans-faber"))
            {
                return 20;
            }
            if (cropName.ToLower().Contains("beans-field"))
            {
                return 21;
            }
            if (cropName.ToLower().Contains("buckwheat"))
            {
                return 22;
            }
            if (cropName.ToLower().Contains("borage"))
            {
                return 23;
            }
            if (cropName.ToLower().Contains("clover"))
            {
                return 24;
            }
            if (cropName.ToLower().Contains("clover-white"))
            {
                return 25;
            }
            if (cropName.ToLower().Contains("flax"))
            {
                return 26;
            }
            if (cropName.ToLower().Contains("grass-bent"))
            {
                return 27;
            }
            if (cropName.ToLower().Contains("grass-blue"))
            {
                return 28;
            }
            if (cropName.ToLower().Contains("fescue"))
            {
                return 29;
            }
            if (cropName.ToLower().Contains("orchard"))
            {
                return 30;
            }
            if (cropName.ToLower().Contains("lentil"))
            {
                return 31;
            }
            if (cropName.ToLower().Contains("grass"))
            {
                return 32;
            }
            if (cropName.ToLower().Contains("ryegrass"))
            {
                return 33;
            }
            if (cropName.ToLower().Contains("lupins"))
            {
                return 34;
            }
            if (cropName.ToLower().Contains("meadowfoam"))
            {
                return 35;
            }
            if (cropName.ToLower().Contains("millet"))
            {
                return 36;
            }
            if (cropName.ToLower().Contains("mustard"))
            {
                return 37;
            }
            if (cropName.ToLower().Contains("peanut"))
            {
                return 38;
            }
            if (cropName.ToLower().Contains("peas-chick"))
            {
                return 39;
            }
            if (cropName.ToLower().Contains("peas"))
            {
                return 40;
            }
            if (cropName.ToLower().Contains("rape"))
            {
                return 41;
            }
            if (cropName.ToLower().Contains("rice"))
            {
                return 42;
            }
            if (cropName.ToLower().Contains("ryegrass-per"))
            {
                return 43;
            }
            if (cropName.ToLower().Contains("rye-spring"))
            {
                return 44;
            }
            if (cropName.ToLower().Contains("safflower"))
            {
                return 45;
            }
            if (cropName.ToLower().Contains("triticale"))
            {
                return 46;
            }
            if (cropName.ToLower().Contains("wheat-durum"))
            {
                return 47;
            }
            if (cropName.ToLower().Contains("wheat-spring"))
            {
                return 48;
            }
            if (cropName.ToLower().Contains("wheat-winter"))
            {
                return 49;
            }
            if (cropName.ToLower().Contains("els"))
            {
                return 50;
            }
            if (cropName.ToLower().Contains("upland cotton"))
            {
                return 51;
            }
            if (cropName.ToLower().Contains("cotton 3"))
            {
                return 52;
            }
            if (cropName.ToLower().Contains("cotton 4"))
            {
                return 53;
            }
            if (cropName.ToLower().Contains("none"))
            {
                return 54;
            }
            if (cropName.ToLower().Contains("beans-broad"))
            {
                return 55;
            }
            if (cropName.ToLower().Contains("berries"))
            {
                return 56;
            }
            if (cropName.ToLower().Contains("bulbs"))
            {
                return 57;
            }
            if (cropName.ToLower().Contains("cabbage"))
            {
                return 58;
            }
            if (cropName.ToLower().Contains("cotton"))
            {
                return 59;
            }
            if (cropName.ToLower().Contains("fruit"))
            {
                return 60;
            }
            if (cropName.ToLower().Contains("grapes"))
            {
                return 61;
            }
            if (cropName.ToLower().Contains("hay"))
            {
                return 62;
            }
            if (cropName.ToLower().Contains("hemp"))
            {
                return 63;
            }
            if (cropName.ToLower().Contains("horseradish"))
            {
                return 64;
            }
            if (cropName.ToLower().Contains("lettuce"))
            {
                return 65;
            }
            if (cropName.ToLower().Contains("melons"))
            {
                return 66;
            }
            if (cropName.ToLower().Contains("nut"))
            {
                return 67;
            }
            if (cropName.ToLower().Contains("onion"))
            {
                return 68;
            }
            if (cropName.ToLower().Contains("peas-pigeon"))
            {
                return 69;
            }
            if (cropName.ToLower().Contains("potatoe"))
            {
                return 70;
            }
            if (cropName.ToLower().Contains("spice"))
            {
                return 71;
            }
            if (cropName.ToLower().Contains("beets"))
            {
                return 72;
            }
            if (cropName.ToLower().Contains("sugar"))
            {
                return 73;
            }
            if (cropName.ToLower().Contains("tomoatoe"))
            {
                return 74;
            }
            if (cropName.ToLower().Contains("vegetable"))
            {
                return 75;
            }
            if (cropName.ToLower().Contains("sugarcane"))
            {
                return 80;
            }
            if (cropName.ToLower().Contains("greencane"))
            {
                return 81;
            }
            if (cropName.ToLower().Contains("burntcane"))
            {
                return 82;
            }
            if (cropName.ToLower().Contains("seedcane"))
            {
                return 83;
            }
            return defaultCNHCropID;
        }

        /// <summary>
        /// Resolves the product's crop through CropKey and maps the crop's name; a null or empty
        /// CropKey, or a key missing from the crop table, returns the default 54.
        /// </summary>
        private int FindCNHCropID(mpnProductDataSet.ProductsRow product)
        {
            var defaultCNHCropID = 54;
            if (!product.IsCropKeyNull() && (product.CropKey != Guid.Empty))
            {
                var crop = ResourceDataSet.Crop.FindByCropKey(product.CropKey);
                if (crop != null)
                {
                    return FindCNHCropID(crop.Name);
                }
            }
            return defaultCNHCropID;
        }

        /// <summary>
        /// Adds one card operator for each EntityRoleActor row with the Operator role and a
        /// non-empty entity name, so an entity holding that role in several rows is added once per
        /// row, each name passed through the operator factory.
        /// </summary>
        private void AddOperators()
        {
            if (_operatorsAdded)
            {
                return;
            }
            _operatorsAdded = true;

            var operators = _card.SetupOperatorCollection;
            ICNHV2SetupOperator soperator = null;

            foreach (mpnResourceDataSet.EntityRoleActorRow operatorRow in ResourceDataSet.EntityRoleActor.Rows)
            {
                if (operatorRow.RoleKey == mpnResourceDataSet.RoleKeys.Operator &&
                        operatorRow.EntityRow.Name.IsNotNullOrEmpty())
                {
                    operators.NewSetupOperator(ref soperator);
                    soperator.Name = GetSafeName(operatorRow.EntityRow.Name, _uniqueOperatorNameFactory);
                }
            }
        }

        /// <summary>
        /// Prescriptions without a source feature set are skipped. The domain key must already be a
        /// card field or crop zone, otherwise the exception ends the whole work item.
        /// </summary>
        private void AddRx(mpnVRAPrescription vraRx, Guid domainKey, mpnDiagnostics diagnostics)
        {
            if (vraRx.SrcFeatureSet != null)
            {
                if (!_cnhFields.ContainsKey(domainKey))
                {
                    throw new ApplicationException("Layer Parent Domain Key is missing from the list of Fields/CropZones created on the card");
                }

                // Uses the same crop-zone-then-field lookup as AddDomains, and the resolved key
                // then indexes _cnhFields to reach the card's prescription collection.
                ImpnDomain domain = ResourceDataSet.CropZone.FindByCropZoneKey(domainKey);
                if (domain == null)
                {
                    domain = ResourceDataSet.Field.FindByFieldKey(domainKey);
                }

                var cnhRxs = _cnhFields[domain.Key].SetupPrescriptionCollection;

                foreach (var rxProduct in vraRx.Products)
                {
                    try
                    {
                        // Each product is tried on its own, so one failing product becomes an
                        // error diagnostic while the others still go on the card.
                        AddRxProduct(cnhRxs, rxProduct);
                    }
                    catch (Exception ex)
                    {
                        diagnostics.Add(mpnDiagnosticType.Error, ex.Message, "CNH Writer", "AddRx");
                    }
                }
            }
        }

        /// <summary>
        /// Delegates to GetDestinationFeatureSetCore, which supplies the feature set whose
        /// attribute holds this product's rates.
        /// </summary>
        private mpnGISFeatureSet GetDestinationFeatureSet(mpnVRAPrescribedProduct rxProduct)
        {
            return GetDestinationFeatureSetCore(rxProduct);
        }

        /// <summary>
        /// Works out the card's rate unit from the product form and the destination unit from the
        /// layer attribute, then hands both to ProcessRxProduct. A prescribed product with no
        /// product row is treated as PF_Unknown.
        /// </summary>
        protected void AddRxProduct(ICNHV2SetupPrescriptionColl cnhRxs, mpnVRAPrescribedProduct rxProduct)
        {
            // set up constants that apply to both seed and chem
            var attribute = rxProduct.LayerAttribute;

            // put the rate and product on chemical rxs
            var dstFeatureSet = GetDestinationFeatureSet(rxProduct);

            // now find the product and decide what units we need to convert the rate to
            var product = GetProductsRowFromPrescribedProduct(rxProduct);
            var productForm = CNHV2ProductForm.PF_Unknown;
            if (product != null)
            {
                // get product form and then set CNH units based on form
                productForm = GetCNHProductForm(product);
            }

            // Seed uses Acres, and like the other forms it is combined with Ounces below; unknown
            // forms keep None.
            var cnhUnit = mpnUnits.None;
            if (productForm == CNHV2ProductForm.PF_Liquid)
            {
                cnhUnit = mpnUnits.Minutes; // ML/minute - this is the way sprayers work here in North America
            }
            else if (productForm == CNHV2ProductForm.PF_Solid)
            {
                cnhUnit = mpnUnits.Pounds; // lbs/minute
            }
            else if (productForm == CNHV2ProductForm.PF_Seed)
            {
                cnhUnit = mpnUnits.Acres; // Seeds per acre
            }

            var srcUnit = mpnUOM.GetUOM(cnhUnit, mpnUnits.Ounces).Unit; // CNH's method for lb and oz, lt and dl
            // Reads the unit of the prescribed attribute in the destination feature set; this
            // indexer runs before the Count check, so the attribute must exist even when the set
            // is empty.
            var dstUnit = mpnUOM.GetUnit(dstFeatureSet.Attributes[attribute].Unit);
            // An empty destination feature set adds no prescription for this product.
            if (dstFeatureSet.Count > 0)
            {
                ProcessRxProduct(rxProduct, dstFeatureSet, attribute, cnhRxs, productForm, dstUnit, srcUnit);
            }
        }

        /// <summary>
        /// Forwards its arguments unchanged, in the same order, to ProcessRxProductCore.
        /// </summary>
        private void ProcessRxProduct(mpnVRAPrescribedProduct vraRx, mpnGISFeatureSet dstFeatureSet, 
            string attribute, ICNHV2SetupPrescriptionColl cnhRxs, CNHV2ProductForm productForm,
            mpnUnits srcUnit, mpnUnits dstUnit)
        {
            ProcessRxProductCore(vraRx, dstFeatureSet, attribute, cnhRxs, productForm, srcUnit, dstUnit);
        }

        /// <summary>
        /// Exports a variety layer for a crop zone only when ExportVarietyLayers is on and a layer
        /// exists; any failure becomes a warning carrying the crop zone's context, so the rest of
        /// the export continues.
        /// </summary>
        private void ProcessVarietyLocator(mpnResourceDataSet.CropZoneRow cropZone, mpnDiagnostics diagnostics)
        {

            if (Configuration.ExportVarietyLayers)
            {
                try
                {
                    var mapsLayer = GetVarietyLayerForDomain(cropZone.Key, ResourceDataSet);

                    // if we get back a non null layer row then there is something for us to do                     
                    if (mapsLayer != null)
                    {
                        AddVarietyLocatorLayer(cropZone, mapsLayer, diagnostics);
                    }
                }
                catch (Exception ex)
                {
                    diagnostics.Add(mpnDiagnosticType.Warning, "Variety layer not exported: " + ex.Message, cropZone.GetContext(), string.Empty, ex);
                }
            }
                
        }

        /// <summary>
        /// Turns a layer of variety polygons into a grid of card variety zones, each valid cell
        /// pointing at an SDK product. All varieties must resolve to card products before any grid
        /// is built.
        /// </summary>
        private void AddVarietyLocatorLayer(mpnResourceDataSet.CropZoneRow cropZone, mpnResourceDataSet.LayerRow layer, mpnDiagnostics diagnostics)
        {
            // Get the cnh field
            ICNHV2SetupField cnhField = null;
            // The card field may stand for the crop zone itself or for its whole field, so the
            // crop zone key is tried first and then the field key; if neither is on the card
            // nothing happens.
            if (_cnhFields.ContainsKey(cropZone.Key))
            {
                cnhField = _cnhFields[cropZone.Key];
            }
            else if (_cnhFields.ContainsKey(cropZone.FieldKey))
            {
                cnhField = _cnhFields[cropZone.FieldKey];
            }

            // If the CNH Field was found, the it's animal, vegetable or mineral time!
            if (cnhField != null)
            {
                // Get the products references in this layer
                HashSet<string> varieties = new HashSet<string>();
                // Collects the distinct values of each feature's Variety attribute.
                foreach (var feature in layer.GISFeatureSet)
                {
                    varieties.Add((string)feature["Variety"]);
                }

                Dictionary<string, ICNHV2SetupProduct> product_lookup = new Dictionary<string, ICNHV2SetupProduct>();
                foreach (var variety in varieties)
                {
                    // Get the product with this variety name
                    var productsRow = ProductDataSet.Products.FindByNameOrNameIncludingManufacturer(variety);
                    // A product found by name is rejected when the crop zone has a crop and the
                    // product's crop differs from it.
                    if (productsRow != null && (cropZone.CropRow != null) && (cropZone.CropKey != productsRow.CropKey))
                    {
                        productsRow = null;
                    }

                    // Every variety must match a product already on the card; a single missing
                    // variety aborts the whole layer with one warning naming the
                    // business/farm/field/crop zone path, so no partial grid is written.
                    if (productsRow != null && _cnhProducts.ContainsKey(productsRow.ProductKey))
                    {
                        ICNHV2SetupProduct product = _cnhProducts[productsRow.ProductKey];
                        product_lookup.Add(variety, product);
                    }
                    else
                    {
                        diagnostics.Add(mpnDiagnosticType.Warning, string.Format("Variety {0} is missing from list of products.  Variety Locator layer for {1} will not be exported.", variety, cropZone.BusinessRow.Name + "/" + cropZone.FarmRow.Name + "/" + cropZone.FieldRow.Name + "/" + cropZone.Name), "CNH Card Writer", "Export Variety Locator Layers");
                        return;
                    }
                }

                // Determine the cell size (in meters) to use when creating the
                // surface feature set from the layer.
                double cellSizeMeters = Configuration.CellSizeMeters > 0 ? Configuration.CellSizeMeters : Capabilities.DefaultCellSizeInMeters;

                // Build a surface feature set from the layer feature set
                var surfaceFeatureSet = new mpnGISCartesianSurfaceFeatureSet(layer.GISFeatureSet.Geometry, cellSizeMeters);
                // The cell size is the configured value when positive, otherwise the capabilities
                // default. The merger fills the grid cells from the layer features, which is where
                // each cell's Variety value read below comes from.
                new mpnGISSpatialMerger(surfaceFeatureSet.Geometry).Merge(surfaceFeatureSet, layer.GISFeatureSet);

                // if the merger worked out OK
                if (surfaceFeatureSet.Count > 0)
                {
                    // Get the cell width and height
                    var cellWidth = surfaceFeatureSet.Extent.Geometry.EnvelopeInternal.Width / surfaceFeatureSet.NumXCells;
                    // The card's cell size is derived from the extent instead of reusing
                    // cellSizeMeters: an extent 400 units wide with 40 X cells gives a cellWidth
                    // of 10.
                    var cellHeight = surfaceFeatureSet.Extent.Geometry.EnvelopeInternal.Height / surfaceFeatureSet.NumYCells;
                    
                    // Get field and variety zones
                    var cnhVarietyZones = cnhField.CreateVarietyZones(surfaceFeatureSet.Extent.MinY, surfaceFeatureSet.Extent.MinX, cellWidth, cellHeight, surfaceFeatureSet.NumYCells, surfaceFeatureSet.NumXCells);

                    // Create a grid to be assigned to the variety zones
                    var cnhGrid = cnhVarietyZones.Grid;
                    // CreateVarietyZones above takes the origin as MinY then MinX and the counts
                    // as rows then columns. The initial index is overwritten before first use, and
                    // every grid cell is visited once, row by row.
                    int cellIndex = Int32.MinValue;
                    for (int yIndex = 0; yIndex < surfaceFeatureSet.NumYCells; yIndex++)
                    {
                        for (int xIndex = 0; xIndex < surfaceFeatureSet.NumXCells; xIndex++)
                        {
                            // The card grid is indexed (y, x) while the surface feature set is
                            // indexed [x, y]; both refer to the same cell.
                            cellIndex = cnhGrid.IndexForCell(yIndex, xIndex);
                            mpnGISSurfaceFeature surfaceFeature = surfaceFeatureSet[xIndex, yIndex];
                            // Cells missing from the surface and edge cells are marked invalid, so
                            // only interior cells can carry a variety.
                            if (surfaceFeature == null || surfaceFeature.CellType == mpnSurfaceCellType.Edge)
                            {
                                cnhGrid.SetCellValid(cellIndex, false);
                                continue;
                            }

                            // If the cell has no 'Variety' value or the 'Variety' value wasn't
                            // specified in the Products list, then we can't create a valid cell.
                            if ((surfaceFeature["Variety"] == null) || (!product_lookup.ContainsKey(surfaceFeature["Variety"].ToString())))
                            {
                                cnhGrid.SetCellValid(cellIndex, false);
                                continue;
                            }

                            // Set the product for this variety zone cell and mark the cell as
                            // being valid.
                            cnhVarietyZones.AssignProduct(cellIndex, product_lookup[surfaceFeature["Variety"].ToString()]);
                            // A cell is marked valid only after its product has been assigned.
                            cnhGrid.SetCellValid(cellIndex, true);

                        }
                    }

                }
            }
        }

        /// <summary>
        /// With a domain key, attaches the patterns of that domain's field, farm and business to
        /// the field or to every exported crop zone of its field; without one, walks every guidance
        /// pattern and attaches it to each exported field and crop zone under the domain it belongs
        /// to.
        /// </summary>
        private void AddGuidancePatterns(Guid? domainKey = null)
        {
            if (domainKey.HasValue)
            {
                ImpnDomain domain = ResourceDataSet.CropZone.FindByCropZoneKey(domainKey.Value);

                if (domain == null)
                {
                    domain = ResourceDataSet.Field.FindByFieldKey(domainKey.Value);
                }

                if (domain is ImpnFieldRow)
                {
                    if (_cnhFields.ContainsKey(domain.Key))
                    {
                        // For a field, the field is itself the card entry, so its key is passed as
                        // both the card key and the field key.
                        AddGuidancePatternsForDomainHierarchy(domain.Key, domain.Key, domain.Parent.Key, domain.Parent.Parent.Key);
                    }
                }
                else if (domain is ImpnCropZoneRow)
                {
                    // For a crop zone, patterns go to every crop zone of the same field that is on
                    // the card, not only the item's own, each receiving the field's, farm's and
                    // business's patterns.
                    foreach (var cropZone in ResourceDataSet.CropZone.Where(item => item.FieldKey == domain.Parent.Key))
                    {
                        if (_cnhFields.ContainsKey(cropZone.CropZoneKey))
                        {
                            AddGuidancePatternsForDomainHierarchy(cropZone.CropZoneKey, domain.Parent.Key, domain.Parent.Parent.Key, domain.Parent.Parent.Parent.Key);

                        }
                    }
                }
            }
            else
            {
                foreach (var rowGuidancePattern in ResourceDataSet.GuidancePattern)
                {
                    // Get the list of domain keys applicable to this guidance pattern - We start out
                    // with rows that can directly be attached to fields / cropzones and then handle the 
                    // backwards compatible scenario with farms & businesses
                    List<Guid> domainKeys = new List<Guid>();
                    ImpnDomainRow pDomainRow = null;
                    // The related domain is tried as a field, then a farm, then a business, and
                    // the first that resolves decides which field and crop zone keys the pattern
                    // reaches. A pattern tied to a farm, for example, is offered to every field of
                    // that farm and to every crop zone of those fields.
                    pDomainRow = ResourceDataSet.Field.FindByFieldKey(rowGuidancePattern.RelatedDomainKey);
                    if (pDomainRow != null)
                    {
                        domainKeys.Add(rowGuidancePattern.RelatedDomainKey);
                        foreach (var crow in ((mpnResourceDataSet.FieldRow)pDomainRow).GetCropZoneRows())
                            domainKeys.Add(crow.Key);
                    }
                    else
                    {
                        pDomainRow = ResourceDataSet.Farm.FindByFarmKey(rowGuidancePattern.RelatedDomainKey);
                        if (pDomainRow != null)
                        {
                            foreach (var frow in ((mpnResourceDataSet.FarmRow)pDomainRow).GetFieldRows())
                            {
                                domainKeys.Add(frow.Key);
                                foreach (var crow in frow.GetCropZoneRows())
                                    domainKeys.Add(crow.Key);
                            }
                        }
                        else
                        {
                            pDomainRow = ResourceDataSet.Business.FindByBusinessKey(rowGuidancePattern.RelatedDomainKey);
                            if (pDomainRow != null)
                            {
                                foreach (var bfarmrow in ((mpnResourceDataSet.BusinessRow)pDomainRow).GetFarmRows())
                                {
                                    foreach (var frow in bfarmrow.GetFieldRows())
                                    {
                                        domainKeys.Add(frow.Key);
                                        foreach (var crow in frow.GetCropZoneRows())
                                            domainKeys.Add(crow.Key);
                                    }

                                }
                            }
                        }
                    }

                    // Only add guidance lines for domain keys that were added to card
                    foreach (var relatedDomainKey in domainKeys)
                    {
                        // Keys not on the card are skipped, so the field rule applied in
                        // AddDomains decides where patterns land.
                        if (_cnhFields.ContainsKey(relatedDomainKey))
                        {
                            ICNHV2SetupField cnhField = _cnhFields[relatedDomainKey];
                            ICNHV2SetupGuidanceColl cnhGuidanceLines = cnhField.SetupGuidanceCollection;
                            AddGuidancePatternForField(cnhGuidanceLines, cnhField, rowGuidancePattern);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds to one card field every pattern tied directly to its field, its farm or its
        /// business. cnhFieldKey must be in _cnhFields, or the indexer throws.
        /// </summary>
        private void AddGuidancePatternsForDomainHierarchy(Guid cnhFieldKey, Guid fieldKey, Guid farmKey, Guid growerKey)
        {
            ICNHV2SetupField cnhField = _cnhFields[cnhFieldKey];
            ICNHV2SetupGuidanceColl cnhGuidanceLines = cnhField.SetupGuidanceCollection;
            foreach (var row in ResourceDataSet.GuidancePattern.Where(row => row.RelatedDomainKey == fieldKey || row.RelatedDomainKey == farmKey || row.RelatedDomainKey == growerKey))
            {
                AddGuidancePatternForField(cnhGuidanceLines, cnhField, row);
            }        
        }

        /// <summary>
        /// Creates one guidance entry, names it uniquely, reuses that name as its swath group, and
        /// fills its points from the pattern parsed out of the row's XML Details.
        /// </summary>
        private void AddGuidancePatternForField(ICNHV2SetupGuidanceColl cnhGuidanceLines, ICNHV2SetupField cnhField, mpnResourceDataSet.GuidancePatternRow guidancePatternRow)
        {
            ICNHV2SetupGuidance newGuidanceLine = cnhGuidanceLines.NewSetupGuidance();
            newGuidanceLine.SwathType = CNHV2SwathType.SWT_Linear;
            newGuidanceLine.Name = GetSafeName(guidancePatternRow.Name, _uniqueGuidanceNameFactory);
            newGuidanceLine.SwathGroup = newGuidanceLine.Name;
            ICNHV2SpatialPointColl points = newGuidanceLine.SpatialPointCollection;

            mpnGuidancePattern pattern = mpnGuidancePattern.FromXml(guidancePatternRow.Details);

            // Pivot patterns become circular swaths defined by three points plus the pivot radius.
            if (pattern.GuidancePatternType == mpnGuidancePatternType.PivotAutoSteerFrozen)
            {
                mpnPivotGuidancePattern pivotPattern = pattern as mpnPivotGuidancePattern;
                ICoordinate[] coordinates = (pattern as mpnPivotGuidancePattern).GetDefiningThreePoints();
                newGuidanceLine.SwathType = CNHV2SwathType.SWT_Circular;
                newGuidanceLine.CircleRadius = pivotPattern.Radius;
                ICNHV2SpatialPoint anewPointByReference = null;
                foreach (var coordinate in coordinates)
                {
                    points.NewPoint(coordinate.Y, coordinate.X, ref anewPointByReference);
                }
            }
            else
            {
                // Each remaining type sets its own swath type and the line whose coordinates are
                // copied; any other type adds no points, leaving the entry named but with no
                // points.
                ILineString targetLine = null;
                switch (pattern.GuidancePatternType)
                {
                    case mpnGuidancePatternType.ABLine:
                        newGuidanceLine.SwathType = CNHV2SwathType.SWT_Linear;
                        targetLine = (pattern as mpnABGuidancePattern).GetABLine();
                        break;
                    case mpnGuidancePatternType.APlus:
                        newGuidanceLine.SwathType = CNHV2SwathType.SWT_Linear;
                        targetLine = (pattern as mpnAPlusGuidancePattern).GetAPlusLine();
                        break;
                    case mpnGuidancePatternType.Curve:
                        newGuidanceLine.SwathType = CNHV2SwathType.SWT_Curve;
                        targetLine = (pattern as mpnCurveGuidancePattern).Curve;
                        break;
                    case mpnGuidancePatternType.Spiral:
                        newGuidanceLine.SwathType = CNHV2SwathType.SWT_Spiral;
                        targetLine = (pattern as mpnSpiralGuidancePattern).Spiral;
                        break;
                }

                if (targetLine != null)
                {
                    ICNHV2SpatialPoint aNewPoint = null;
                    foreach (var coordinate in targetLine.Coordinates)
                    {
                        points.NewPoint(coordinate.Y, coordinate.X, ref aNewPoint);
                    }
                }
            }
        }

        #endregion

        #region Utility Functions

        /// <summary>
        /// Truncates to the first 18 characters, then, when a factory is given, asks it for a
        /// unique version of that truncated name. For example, "North Quarter Section A" becomes
        /// "North Quarter Sect". A null name throws NullReferenceException; a null factory means
        /// truncation only, as used for manufacturer names.
        /// </summary>
        protected static string GetSafeName(string name, mpnUniqueNameFactory factory)
        {
            // CNH only accepts names up to 18 characters
            var cnhSafeName = name.Substring(0, name.Length > 18 ? 18 : name.Length);

            if (factory != null)
            {
                cnhSafeName = factory.GetUniqueName(cnhSafeName);
            }

            return cnhSafeName;
        }

        #endregion

        #region IDisposible Members

        /// <summary>
        /// Only drops the reference to the SDK card and writes nothing, so EndPublishCore must run
        /// before this for the card to be saved.
        /// </summary>
        public void Dispose()
        {
            _card = null;
        }

        #endregion
    }
}
