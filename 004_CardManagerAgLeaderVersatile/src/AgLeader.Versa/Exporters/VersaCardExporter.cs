/*
 * Builds an AgLeader Versa setup card image from an Export and writes it to a file. Initialize
 * must run first: it creates the card and the name factories and clears the maps left from an
 * earlier run. Execute then adds products, then each grower with its farms and fields, then
 * prescriptions. Complete stamps the monitor compatibility, writes the file and turns the SDK's
 * collected errors into warnings. The four key-to-card-object maps make each Create method add an
 * object once, and let later steps (farms, fields, mixes, grids) find the card objects they refer
 * to.
 */
using AgLeader.VersaComponent;
using AgLeader.VersaComponent.BaseTypes;
using log4net;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.GIS.Data;
using TorraNor.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace TorraNor.LandeFen.CardManagers.AgLeaderVersatile
{
    /// <summary>
    /// Writes an export to an AgLeader Versa setup card: the growers, farms and fields (crop zones as fields), products and mixes,
    /// prescriptions and variety locators as the SDK's card image (<see cref="Card"/>), to which a card writer adds guidance patterns
    /// and operators; Complete writes the image to <see cref="CardFileName"/> in the output folder.
    /// </summary>
    public class VersaCardExporter : ICardExporter
    {
        #region Constants and declarations.
        //================================================================================
        public const string CardFileName = "LandeFen.agsetup";
        /// <summary>
        /// Cell edge of the grid built when a prescription is not already a surface, or when a
        /// variety layer asks for no positive cell size.
        /// </summary>
        private const double DefaultCellSizeInMeters = 9.144;
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Card objects by domain key, filled by the Create methods; a key already present means
        /// the object is on the card, so it is not added again.
        /// </summary>
        private readonly Dictionary<Guid, AgLVObjMgmtBusiness> _versaGrowers = new Dictionary<Guid, AgLVObjMgmtBusiness>();
        private readonly Dictionary<Guid, AgLVObjMgmtFarm> _versaFarms = new Dictionary<Guid, AgLVObjMgmtFarm>();
        private readonly Dictionary<Guid, AgLVObjMgmtField> _versaFields = new Dictionary<Guid, AgLVObjMgmtField>();
        private readonly Dictionary<Guid, AgLVObjMgmtProduct> _versaProducts = new Dictionary<Guid, AgLVObjMgmtProduct>();
        /// <summary>
        /// One name factory per kind of object, so each kind's card names come from its own
        /// factory; recreated on each Initialize.
        /// </summary>
        private mpnUniqueNameFactory _growerNames, _farmNames, _fieldNames, _productNames;
        //================================================================================
        #endregion Constants and declarations.

        #region Constructors and destructors.
        //================================================================================
        public VersaCardExporter(string outputPath, Export export = null)
        {
            OutputPath = outputPath;
            // With no export given, an empty one is used.
            Export = export ?? new Export();
        }
        //================================================================================
        #endregion Constructors and destructors.

        #region Properties.
        //================================================================================
        public Export Export { get; private set; }
        public string OutputPath { get; private set; }
        /// <summary>The image of the card being written; null until Initialize.</summary>
        public AgLVSetupCard Card { get; set; }
        /// <summary>What the SDK reported while the card was filled and written.</summary>
        public List<AgLVErrorItem> ErrorList { get; } = new List<AgLVErrorItem>();
        /// <summary>The monitors and firmware the card is written for.</summary>
        public AgLVMonitorCompatibilityType VersionType { get; set; } = AgLVMonitorCompatibilityType._10_1;
        //================================================================================
        #endregion Properties.

        #region ICardExporter.
        //================================================================================
        public mpnDiagnostics Initialize(bool requestIsPrepopulated = true)
        {
            // The export is initialized before the card, with the caller's prepopulated flag
            // passed through.
            Export.Initialize(requestIsPrepopulated);
            // Everything from an earlier run is dropped here, so calling Initialize again starts a
            // fresh card.
            Card = new AgLVSetupCard();
            ErrorList.Clear();
            _versaGrowers.Clear();
            _versaFarms.Clear();
            _versaFields.Clear();
            _versaProducts.Clear();
            _growerNames = new mpnUniqueNameFactory(int.MaxValue);
            _farmNames = new mpnUniqueNameFactory(int.MaxValue);
            _fieldNames = new mpnUniqueNameFactory(int.MaxValue);
            _productNames = new mpnUniqueNameFactory(int.MaxValue);
            return new mpnDiagnostics();
        }

        /// <summary>Adds the export's products, growers, farms, fields and prescriptions to the card.</summary>
        public mpnDiagnostics Execute()
        {
            var diagnostics = new mpnDiagnostics();
            // Products go first so that mixes and prescription attributes can find their products
            // in _versaProducts.
            CreateProducts(diagnostics);
            foreach (Grower grower in Export.ResourceCatalog.Growers)
            {
                CreateGrower(grower, diagnostics);
                foreach (Farm farm in grower.Farms)
                {
                    // CreateField needs the farm already on the card; adding it just before the
                    // farm's fields meets that.
                    CreateFarm(farm, grower, diagnostics);
                    foreach (Field field in farm.Fields)
                    {
                        CreateField(diagnostics, field, farm);
                    }
                }
            }
            // Prescriptions come last because CreateRx looks its field up among the fields added
            // above; one whose field is missing is reported as an error.
            foreach (Rx rx in Export.Prescriptions)
            {
                CreateRx(rx, diagnostics);
            }
            return diagnostics;
        }

        /// <summary>Writes the card image for the monitor version to the output folder.</summary>
        public mpnDiagnostics Complete()
        {
            var diagnostics = new mpnDiagnostics();
            // Without Initialize there is no image to write, so only an error is returned.
            if (Card == null)
            {
                diagnostics.Add(mpnDiagnosticType.Error, "The Versa card was not initialized", OutputPath, nameof(Complete));
                return diagnostics;
            }
            try
            {
                // Creates the output folder if it is missing.
                Directory.CreateDirectory(OutputPath);
                // Compatibility is set just before writing, so a VersionType changed after Execute
                // still applies.
                Card.MonitorCompatibility = VersionType;
                Card.WriteFile(Path.Combine(OutputPath, CardFileName), ErrorList);
            }
            catch (Exception exception)
            {
                diagnostics.Add(mpnDiagnosticType.Error, "Error writing the Versa card: " + exception.Message, OutputPath, nameof(Complete), exception);
                _logger.Error(exception.Message, exception);
            }
            // ErrorList holds what the SDK reported during Execute's AddObject calls as well as
            // during WriteFile; these become warnings even when the write threw.
            foreach (AgLVErrorItem error in ErrorList)
            {
                diagnostics.Add(mpnDiagnosticType.Warning, "Versa: " + error.ErrorStr, OutputPath, nameof(Complete));
            }
            return diagnostics;
        }
        //================================================================================
        #endregion ICardExporter.

        #region Growers, farms and fields.
        //================================================================================
        /// <summary>Adds the grower once; gives its name on the card.</summary>
        public string CreateGrower(Grower grower, mpnDiagnostics diagnostics)
        {
            // A grower already added keeps its card object and name; repeated calls only return
            // that name.
            if (!_versaGrowers.TryGetValue(grower.Key, out AgLVObjMgmtBusiness business))
            {
                // The card object ID is the grower's domain key, which CreateFarm uses as the
                // farm's GrowerID.
                business = new AgLVObjMgmtBusiness { ObjectID = grower.Key, Name = _growerNames.GetUniqueName(grower.Name) };
                Card.AddObject(business, ErrorList);
                _versaGrowers.Add(grower.Key, business);
            }
            return business.Name;
        }

        /// <summary>Adds the farm of the grower once; gives its name on the card.</summary>
        public string CreateFarm(Farm farm, Grower grower, mpnDiagnostics diagnostics)
        {
            if (!_versaFarms.TryGetValue(farm.Key, out AgLVObjMgmtFarm versaFarm))
            {
                // Ensures the grower is on the card, so the lookup on the next line finds it.
                CreateGrower(grower, diagnostics);
                versaFarm = new AgLVObjMgmtFarm { ObjectID = farm.Key, Name = _farmNames.GetUniqueName(farm.Name), GrowerID = _versaGrowers[grower.Key].ObjectID };
                Card.AddObject(versaFarm, ErrorList);
                _versaFarms.Add(farm.Key, versaFarm);
            }
            return versaFarm.Name;
        }

        /// <summary>Adds the field (or crop zone) of the farm once; gives its name on the card, or null when the farm is not on it.</summary>
        public string CreateField(mpnDiagnostics diagnostics, Field field, Farm farm)
        {
            if (!_versaFields.TryGetValue(field.Key, out AgLVObjMgmtField versaField))
            {
                // Unlike CreateFarm, a missing parent is not added: the field is reported and
                // skipped.
                if (!_versaFarms.TryGetValue(farm.Key, out AgLVObjMgmtFarm versaFarm))
                {
                    diagnostics.Add(mpnDiagnosticType.Error, $"Versa: the farm '{farm.Name}' of field '{field.Name}' is not on the card", field.Name, nameof(CreateField));
                    return null;
                }
                versaField = new AgLVObjMgmtField { ObjectID = field.Key, Name = _fieldNames.GetUniqueName(field.Name), FarmID = versaFarm.ObjectID };
                Card.AddObject(versaField, ErrorList);
                _versaFields.Add(field.Key, versaField);
            }
            return versaField.Name;
        }

        /// <summary>The card's field of the field or crop zone, or null.</summary>
        public AgLVObjMgmtField GetVersaField(Guid domainKey)
        {
            return _versaFields.TryGetValue(domainKey, out AgLVObjMgmtField versaField) ? versaField : null;
        }
        //================================================================================
        #endregion Growers, farms and fields.

        #region Products.
        //================================================================================
        /// <summary>Adds the export's products not on the card yet: seeds as planted products, mixes (after their elements) with their elements.</summary>
        public void CreateProducts(mpnDiagnostics diagnostics)
        {
            // Non-mix products come first, then mixes, so a mix's elements are already on the card
            // when it is built. Example: catalog [MixA(X, Y), X, Y] is handled as X, Y, MixA. A
            // mix that is itself an element is found only if it comes earlier among the mixes.
            foreach (Product product in Export.ResourceCatalog.Products.Where(p => p.ProductType != ProductType.ProductMix).Concat(Export.ResourceCatalog.Products.Where(p => p.ProductType == ProductType.ProductMix)))
            {
                // Skips products already added, so repeated calls (CreateRx calls this again) add
                // only new ones.
                if (_versaProducts.ContainsKey(product.Key))
                {
                    continue;
                }

                AgLVObjMgmtProduct versaProduct;
                if (product.ProductType == ProductType.Seed)
                {
                    // Seeds carry their domain key as reference number; CropType is null when the
                    // product has no seed crop.
                    versaProduct = new AgLVObjMgmtProductPlanted { CropType = product.SeedCrop?.Name, ReferenceNumber = product.Key.ToString() };
                }
                else if (product.ProductType == ProductType.ProductMix)
                {
                    var mix = new AgLVObjMgmtProductAppliedMix { DefaultMixType = AgLVProductAppliedMixDefaultType.MixVolume };
                    foreach (Product component in product.MixComponents)
                    {
                        // An element not on the card is left out with a warning; the mix is still
                        // added with the rest.
                        if (_versaProducts.TryGetValue(component.Key, out AgLVObjMgmtProduct element))
                        {
                            mix.MixElementList.Add(new AgLVMixElement { ProductID = element.ObjectID, RateUnit = component.ApplicationUnit });
                        }
                        else
                        {
                            diagnostics.Add(mpnDiagnosticType.Warning, $"Versa: an element of mix '{product.Name}' is not on the card", product.Name, nameof(CreateProducts));
                        }
                    }
                    versaProduct = mix;
                }
                else
                {
                    // Any other product type becomes a plain applied product.
                    versaProduct = new AgLVObjMgmtProductApplied();
                }
                // Properties common to every kind are set after the kind is chosen; ObjectID is
                // the domain key, which prescriptions and mixes look up.
                versaProduct.ObjectID = product.Key;
                versaProduct.Name = _productNames.GetUniqueName(product.Name);
                versaProduct.RateUnit = product.ApplicationUnit;
                Card.AddObject(versaProduct, ErrorList);
                _versaProducts.Add(product.Key, versaProduct);
            }
        }
        //================================================================================
        #endregion Products.

        #region Prescriptions and variety locators.
        //================================================================================
        /// <summary>Adds the prescription as a grid of its field: the rates of each product, cell by cell (as cells of the default size when it is not a surface).</summary>
        public void CreateRx(Rx rx, mpnDiagnostics diagnostics)
        {
            // The key of the attached field is preferred; otherwise the prescription's FieldKey is
            // used.
            AgLVObjMgmtField versaField = GetVersaField(rx.Field?.Key ?? rx.FieldKey);
            if (versaField == null || rx.SourceFeatureSet == null)
            {
                diagnostics.Add(mpnDiagnosticType.Error, $"Versa: prescription '{rx.Name}' has no zones or its field is not on the card", rx.Name, nameof(CreateRx));
                return;
            }
            // Adds catalog products that are not on the card yet, so the attribute filter below
            // can match them.
            CreateProducts(diagnostics);

            mpnGISSurfaceFeatureSet surface = rx.SourceFeatureSet as mpnGISSurfaceFeatureSet;
            // Zones that are not already a grid are merged onto a grid over the field's boundary
            // with the default cell size; the field comes from the catalog when none is attached.
            if (surface == null)
            {
                surface = new mpnGISCartesianSurfaceFeatureSet((rx.Field ?? Export.ResourceCatalog.GetFieldByKey(rx.FieldKey)).BoundaryGeometry, DefaultCellSizeInMeters);
                new mpnGISSpatialMerger(surface.Constraint).Merge(surface, rx.SourceFeatureSet);
            }

            // The grid's rows are the surface's Y cells and its columns the X cells.
            var rates = new AgLVSetupReferenceDataRx((ushort)surface.NumYCells, (ushort)surface.NumXCells);
            // Attributes with no product, or a product not on the card, are left out of the grid.
            foreach (RxAttribute attribute in rx.Attributes.Where(a => a.Product != null && _versaProducts.ContainsKey(a.Product.Key)))
            {
                // Each product gets its own index in the grid; each cell holds one rate per
                // product.
                int index = rates.AddProduct(_versaProducts[attribute.Product.Key], attribute.RateUnit);
                mpnGISFeatureAttribute rateAttribute = surface.Attributes[attribute.AttributeId];
                for (ushort row = 0; row < rates.Rows; row++)
                {
                    for (ushort column = 0; column < rates.Columns; column++)
                    {
                        // The surface is indexed column first (X, then Y), the opposite order of
                        // the grid calls.
                        mpnGISFeature cell = surface[column, row];
                        // A missing cell or rate attribute, or a value that is not IConvertible,
                        // leaves the cell's rate null.
                        object rate = cell != null && rateAttribute != null ? cell.GetRawValue(rateAttribute) : null;
                        rates.SetRasterGridValue(row, column, index, rate is IConvertible ? Convert.ToDouble(rate) : (double?)null, ErrorList);
                    }
                }
            }

            // The description is the prescription's name, or "<field name> Rx" when it has none.
            AddReferenceFile(versaField, rx.Name ?? versaField.Name + " Rx", surface, rates);
        }

        /// <summary>Adds the variety layer as a grid of its field: the planted product (by the key in its "Variety" column) of each cell.</summary>
        public void CreateVarietyLocatorLayer(VarietyLayer varietyLayer, mpnDiagnostics diagnostics)
        {
            // The card field is found by FieldKey only, while the boundary comes from the attached
            // field, or from the catalog by the same key.
            AgLVObjMgmtField versaField = GetVersaField(varietyLayer.FieldKey);
            Field field = varietyLayer.Field ?? Export.ResourceCatalog.GetFieldByKey(varietyLayer.FieldKey);
            // The layer is rejected unless the card field, the domain field and a "Variety" column
            // all exist.
            if (versaField == null || field == null || varietyLayer.SourceFeatureSet?.Attributes.Contains("Variety") != true)
            {
                diagnostics.Add(mpnDiagnosticType.Error, "Versa: no matching field for variety locator has been exported to the card image, or the layer has no 'Variety' column.", field?.Name, nameof(CreateVarietyLocatorLayer));
                return;
            }

            // A positive desired cell size is used; zero or less falls back to the default.
            var surface = new mpnGISCartesianSurfaceFeatureSet(field.BoundaryGeometry, varietyLayer.DesiredCellSizeInMeters > 0 ? varietyLayer.DesiredCellSizeInMeters : DefaultCellSizeInMeters);
            new mpnGISSpatialMerger(surface.Constraint).Merge(surface, varietyLayer.SourceFeatureSet);
            // The merged grid is handed to the layer as its output, along with the output folder.
            varietyLayer.Output = new VarietyLocatorOutput(surface, OutputPath);

            var varieties = new AgLVSetupReferenceDataPltProduct((ushort)surface.NumYCells, (ushort)surface.NumXCells);
            mpnGISFeatureAttribute variety = surface.Attributes["Variety"];
            for (ushort row = 0; row < varieties.Rows; row++)
            {
                for (ushort column = 0; column < varieties.Columns; column++)
                {
                    mpnGISFeature cell = surface[column, row];
                    // The cell's value is taken as the product key only when it is a string; any
                    // other value is parsed as null.
                    Guid.TryParse(cell != null && variety != null ? cell.GetRawValue(variety) as string : null, out Guid productKey);
                    // A key not on the card, or a product that is not a planted product, leaves
                    // the cell empty.
                    varieties.SetRasterGridValue(row, column, _versaProducts.TryGetValue(productKey, out AgLVObjMgmtProduct product) ? product as AgLVObjMgmtProductPlanted : null, ErrorList);
                }
            }

            AddReferenceFile(versaField, field.Name + " varieties", surface, varieties);
        }

        /// <summary>
        /// Wraps a filled grid in a reference file on the field and adds it to the card; shared by
        /// prescriptions and variety layers.
        /// </summary>
        private void AddReferenceFile(AgLVObjMgmtField versaField, string description, mpnGISSurfaceFeatureSet surface, AgLVSetupReferenceData data)
        {
            // The grid is anchored at the surface's minimum X, Y corner, and each cell's size is
            // the span divided by the cell count. Example: an XSpan of 91.44 over 10 cells gives a
            // width of 9.144. Math.Max keeps a zero cell count from dividing by zero.
            var referenceFile = new AgLVSetupReferenceFile(versaField)
            {
                Description = description,
                ReferenceLocation = new AgLVGeodeticPoint(surface.Extent.MinX, surface.Extent.MinY, 0),
                CellHeight = surface.Extent.YSpan / Math.Max(1, surface.NumYCells),
                CellWidth = surface.Extent.XSpan / Math.Max(1, surface.NumXCells),
            };
            // The data is set before the file goes onto the card.
            referenceFile.SetReferenceData(data, ErrorList);
            Card.AddReferenceFile(referenceFile, ErrorList);
        }
        //================================================================================
        #endregion Prescriptions and variety locators.
    }
}
