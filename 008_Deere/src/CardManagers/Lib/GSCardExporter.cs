/*
 * Builds one setup card for GreenStarVersion 2 or 3 from an Export's resource catalog,
 * prescriptions and variety layers, using the RCD model factories. Callers run Initialize, then
 * Execute, then Complete. Initialize picks the factory, creates the setup stream and seeds the
 * standard types. Execute adds crops with their seed varieties, then fertilizers, chemicals and
 * mixes, then tasks, then the grower, farm and field domains, and finally the per-field
 * prescription and variety locator rasters. Dictionaries keyed by source key let each resource be
 * added once and found by later steps, and Complete validates and writes the card.
 */
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.EIC.Models.RCD.Spatial;
using IClient = JohnDeere.EIC.Models.RCD.Setup.IClient;
using RepresentationSystem = JohnDeere.RepresentationSystem;
using UnitSystem = JohnDeere.UnitSystem;
using JohnDeere.EIC.Models.RCD;
using JohnDeere.EIC.Models.RCD.Enums;
using JohnDeere.EIC.ModelsImpl.Factories;
using JohnDeere.EIC.SpatialTools;
using JohnDeere.EIC.SpatialTools.Interfaces;
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using JohnDeere.RepresentationSystem; 
using JohnDeere.UnitSystem;
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.GIS.Data;
using TorraNor.Geometry;
using TorraNor.Utilities.UOM;
using TorraNor.Utilities;
using System.Reflection;
using TorraNor.Utilities.Strings;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    /// <summary>
    /// Each instance writes into one Card. Its dictionaries and name factories persist between
    /// calls, so a second Create call for a key already seen returns or skips the object made
    /// earlier instead of adding a duplicate.
    /// </summary>
    public class GSCardExporter : ICardExporter
    {
        #region  Members

        /// <summary>
        /// Maps a source grower key to its card client. CreateGrower and CreateFarm both consult
        /// it, so a grower reached through several farms is added to Card.Setup.Clients only once.
        /// </summary>
        private readonly Dictionary<Guid, JohnDeere.EIC.Models.RCD.Setup.IClient> _growers;
        /// <summary>
        /// Maps a source farm key to its card farm. A farm key seen again keeps the farm and grower
        /// it was first created under.
        /// </summary>
        private readonly Dictionary<Guid, JohnDeere.EIC.Models.RCD.Setup.IFarm> _farms;
        /// <summary>
        /// Maps a source field key to its card field. GetDeereField and the variety locator guard
        /// read it, so a field must have passed through CreateField before any layer can be written
        /// for it.
        /// </summary>
        private readonly Dictionary<Guid, JohnDeere.EIC.Models.RCD.Setup.IField> _fields;
        /// <summary>
        /// Only the first source crop that maps to a given legacy tag is entered here; see
        /// CreateCrop.
        /// </summary>
        private readonly Dictionary<Guid, JohnDeere.EIC.Models.RCD.Setup.ICrop> _crops;
        /// <summary>
        /// Holds seed varieties, fertilizers and chemicals keyed by source product key. Product
        /// mixes and the Water chemical are added to the card without entries here.
        /// </summary>
        private readonly Dictionary<Guid, JohnDeere.EIC.Models.RCD.Setup.IProduct> _products;
        private readonly Dictionary<Guid, JohnDeere.EIC.Models.RCD.Setup.ITask> _tasks;

        /// <summary>
        /// Holds the IFieldExportStream objects, at most one per field ID, created by
        /// GetDeereFieldRxCatalog. Prescription and variety layers of the same field therefore
        /// share one stream.
        /// </summary>
        private ArrayList _deereFieldRxCatalogs;
        /// <summary>
        /// Created in Initialize. CreateCrop uses it to turn crop text into a GSCrop carrying the
        /// Tag and GS2ID.
        /// </summary>
        private GSCrops _gsCrops;
        /// <summary>
        /// Set by CreateChemical when it adds a product whose name contains "water". CreateProducts
        /// then skips CreateWater.
        /// </summary>
        private bool _isWaterAdded = false;
        /// <summary>
        /// Each resource kind has its own factory, so names need only be unique within a kind. A
        /// farm and a field may both be called "North".
        /// </summary>
        internal mpnUniqueNameFactory UniqueGrowerNameFactory, UniqueFarmNameFactory, UniqueFieldNameFactory, UniqueProductNameFactory, UniqueCropNameFactory, UniqueTaskNameFactory;

        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Passed as the source node to both the GS2 and the GS3 factory Create calls.
        /// </summary>
        private static readonly Guid _sourceNode = new Guid("F335E591-E00B-42AE-8FDD-4C701F15DFB4");
        /// <summary>
        /// Maps a source product name to the safe name written on the card. For varieties the key
        /// is the reordered variety name. The first entry for a name is kept, and CreateRxProduct
        /// looks layers up by attribute id here to reuse the product's card name.
        /// </summary>
        private Dictionary<string, string> _safeProductNames;
        /// <summary>
        /// Key of the "Unknown Brand" added in CreateStandardTypes. GetProductManufacturer falls
        /// back to it when a product has no ManufacturerKey.
        /// </summary>
        private static readonly Guid _unknownBrandKey = new Guid("660EEB00-723A-4428-9DB1-662AEC9B884F");

        #endregion  Members

        #region  Construction

        /// <summary>
        /// The constructor only stores settings and builds empty maps. Factory and Card stay null
        /// until Initialize runs, so no Create method can work before that.
        /// </summary>
        public GSCardExporter(int greenStarVersion, string outputPath, Export export = null)
        {
            GreenStarVersion = greenStarVersion;
            OutputPath = outputPath;
            // A null export is replaced by an empty Export, which Initialize still initializes.
            Export = export ?? new Export();

            _growers = new Dictionary<System.Guid, JohnDeere.EIC.Models.RCD.Setup.IClient>();
            _farms = new Dictionary<System.Guid, JohnDeere.EIC.Models.RCD.Setup.IFarm>();
            _fields = new Dictionary<System.Guid, JohnDeere.EIC.Models.RCD.Setup.IField>();
            _crops = new Dictionary<System.Guid, JohnDeere.EIC.Models.RCD.Setup.ICrop>();
            _products = new Dictionary<System.Guid, JohnDeere.EIC.Models.RCD.Setup.IProduct>();
            _tasks = new Dictionary<System.Guid, JohnDeere.EIC.Models.RCD.Setup.ITask>();

            _safeProductNames = new Dictionary<string, string>();

            // Every kind gets an identically configured factory.
            UniqueGrowerNameFactory = new mpnUniqueNameFactory(20);
            UniqueFarmNameFactory = new mpnUniqueNameFactory(20);
            UniqueFieldNameFactory = new mpnUniqueNameFactory(20);
            UniqueProductNameFactory = new mpnUniqueNameFactory(20);
            UniqueCropNameFactory = new mpnUniqueNameFactory(20);
            UniqueTaskNameFactory = new mpnUniqueNameFactory(20);

        }

        #endregion  Constructor

        #region  Public Properties

        public Export Export { get; private set; }
        public string OutputPath { get; private set; }
        /// <summary>
        /// Set once by Initialize to the GS2 or GS3 factory. Every card object in this class is
        /// built through it.
        /// </summary>
        public RcdModelFactory Factory { get; private set; }
        public int GreenStarVersion { get; private set; }
        /// <summary>
        /// Read only in CreateField. It must be set before Execute for field boundaries to be
        /// written.
        /// </summary>
        public bool ExportBoundaries { get; set; }
        /// <summary>
        /// Read in Initialize for version 3 only, so it must be set before Initialize. A null value
        /// selects the profile "Default".
        /// </summary>
        public string GS3ProfileName { get; set; }
        /// <summary>
        /// Set by CreateVarieties when a crop's variety list is dropped. CreateVarietyLocatorLayer
        /// reads it to decide whether missing varieties can be created on demand.
        /// </summary>
        public bool AreSomeSeedVarietiesSuppressed { get; set; }
        #endregion  Public Properties

        #region  Internal Properties

        /// <summary>
        /// Created in Initialize. Every Create method adds to Card.Setup, and Complete validates
        /// and exports it.
        /// </summary>
        internal ISetupStream Card { get; set; }

        #endregion  Internal Properties


        #region  Public Methods

        ///  This method performs all intitialization tasks.  We want this method to run
        ///  synchronously.
        public mpnDiagnostics Initialize(bool requestIsPrepopulated = true)
        {
            // Export is initialized outside the try block, so its exceptions reach the caller
            // instead of becoming diagnostics.
            Export.Initialize(requestIsPrepopulated);
            mpnDiagnostics diagnostics = new mpnDiagnostics();

            // Any failure below, including an unsupported version, becomes an Error diagnostic
            // rather than an exception. Callers must check the result, because Factory or Card may
            // then be null and Execute would fail.
            try
            {
                // Create the output folder
                Directory.CreateDirectory(OutputPath);

                // Create an instance of the correct factory.
                if (GreenStarVersion == 2)
                {
                    // Version 2 writes into an RCD folder. The path is kept as is when it already
                    // contains "RCD"; otherwise, for example, "out" becomes "out/RCD" through
                    // Path.Combine, and that folder is created.
                    string rcdPath = OutputPath;
                    if (!OutputPath.Contains("RCD"))
                    {
                        rcdPath = System.IO.Path.Combine(OutputPath, "RCD");
                        Directory.CreateDirectory(rcdPath);
                    }
                    Factory = GS2ModelFactory.Create(rcdPath, _sourceNode);
                }
                else if (GreenStarVersion == 3)
                {
                    // Version 3 gives the factory OutputPath itself and separately makes sure a
                    // GS3_2630 subfolder exists. After that it selects GS3ProfileName, or
                    // "Default" when it is null, through a cast to GS3ModelFactory.
                    Factory = GS3ModelFactory.Create(OutputPath, _sourceNode, true, false);
                    if (!OutputPath.Contains("GS3_2630"))
                        Directory.CreateDirectory(System.IO.Path.Combine(OutputPath, "GS3_2630"));
                    ((RcdProfileModelFactory)Factory as GS3ModelFactory).SelectProfile(GS3ProfileName ?? "Default", true);
                }
                else
                {
                    // Caught by the catch block below and returned as an Error diagnostic.
                    throw new ApplicationException("Invalid Greenstar Version");
                }

                // Create the card and add setup components
                Card = Factory.CreateSetupStream();
                // Setup must exist before CreateStandardTypes, which fills its type, flag and
                // brand lists.
                Card.Setup = Factory.CreateSetup();

                _deereFieldRxCatalogs = new ArrayList();
                _gsCrops = new GSCrops();

                // This must run before Execute. FindFertilizerType, FindChemicalType and
                // GetProductManufacturer search the lists it fills.
                CreateStandardTypes();


            }
            catch (Exception ex)
            {
                // Only the exception message is kept in the diagnostic.
                diagnostics.Add(mpnDiagnosticType.Error, ex.Message, "GS Card Exporter", "Initialize");
            }

            return diagnostics;

        }

        /// The heart and soul of exporting.  
        public mpnDiagnostics Execute()
        {
            // The order matters. Crops with their varieties and the other products come before
            // prescriptions, which find products on the card, and before variety layers, which
            // find them in _products. Domains come before both because both need the field in
            // _fields.
            mpnDiagnostics executeDiagnostics = new mpnDiagnostics();

            // Add crops
            executeDiagnostics.Add(CreateCrops());

            // Add products
            executeDiagnostics.Add(CreateProducts());

            // Add Tasks
            CreateTasks();

            // Add the domains
            executeDiagnostics.Add(CreateDomains());

            // Process each Rx layer
            foreach (Rx rx in Export.Prescriptions)
            {
                // Diagnostics from each prescription are merged. An exception that escapes
                // CreateRx is not caught here and stops the loop.
                executeDiagnostics.Add(CreateRx(rx));
            }

            // Process the Variety Locator layers
            foreach (VarietyLayer varietyLayer in Export.VarietyLayers)
            {
                // This call adds to executeDiagnostics directly instead of returning its own
                // collection.
                CreateVarietyLocatorLayer(varietyLayer, executeDiagnostics);
            }

            return executeDiagnostics;
        }

        ///  Called by the calling application when the ntheme has been processed, it 
        ///  clean or release resource, close files, etc.   The calling application should 
        ///  not call dispose as this class will manage this.   Managing the release of 
        ///  resources allow the library to not have to make this clas IDisposable
        ///  which makes it easier to use with managed applications (i.e. Silverlight).
        ///  If, in the future, it is foudn that poor use of the class results in 
        ///  performance issues, the dispose pattern our be considered, but for now 
        ///  we arte managing this manually.
        public mpnDiagnostics Complete()
        {
            // Every validation message becomes an Error diagnostic whether or not the card is
            // valid. Valid cards are also exported.
            mpnDiagnostics diagnostics = new mpnDiagnostics();
            ICollection<string> validationresults = null;
            List<string> deereresults = new List<string>();
            // Validate must run before IsValid is read below, and its message list is copied
            // before export.
            Card.Validate(out validationresults);
            foreach (string errormessage in validationresults)
            {
                deereresults.Add(errormessage);
            }
            // Nothing is written when validation fails. The diagnostics below are then the only
            // output.
            if (Card.IsValid) Card.Export();

            // Any message containing "duplicate key sequence" adds one summary error ahead of the
            // individual messages.
            if (deereresults.Any(item => item.Contains("duplicate key sequence")))
            {
                diagnostics.Add(mpnDiagnosticType.Error, "The list of resources to be written to the Deere Card appears to contain duplicates.  Please review the specific errors below to identify where duplicate resources may exist in this domain.", "Deere Card Writer", "Publish");
            }
            foreach (string result in deereresults)
            {
                diagnostics.Add(mpnDiagnosticType.Error, result, "Deere Card Writer", "Publish");
            }
            return diagnostics;
        }


        #endregion  Public Methods

        #region  Internal Methods

        // Domains

        internal mpnDiagnostics CreateDomains()
        {

            // Walks grower, then farm, then field, so each parent exists before its children. The
            // Create methods are keyed by source key, so a farm listed under two growers is
            // created once, under the first grower visited.
            mpnDiagnostics diagnostics = new mpnDiagnostics();
            foreach (Grower grower in Export.ResourceCatalog.Growers)
            {
                // Add the Grower to the card
                CreateGrower(grower);

                foreach (Farm farm in grower.Farms)
                {
                    // Add the farm to the card
                    CreateFarm(farm, grower, diagnostics);

                    foreach (Field field in farm.Fields)
                    {
                        // Add the field to the card
                        CreateField(field, farm, grower, diagnostics);
                    }
                }
            }

            return diagnostics;
        }


        /// <summary>
        /// Creates a Deere Client (Grower) in EIC
        /// </summary>
        /// <param name="grower">The source ADAPT grower</param>
        /// <returns></returns>
        internal IClient CreateGrower(Grower grower)
        {
            // Returns the stored client when the key was already seen. Otherwise the name is made
            // short and unique first: "Very Long Grower Name Inc" becomes "Very Long Grower Nam",
            // and a later grower that shortens to the same text gets whatever distinct name the
            // unique factory returns.
            IClient deereGrower = null;

            if (!_growers.ContainsKey(grower.Key))
            {
                string safeName = GetSafeName(grower.Name, UniqueGrowerNameFactory);

                deereGrower = this.Factory.CreateClient(grower.Key, safeName);
                Card.Setup.Clients.Add(deereGrower);
                _growers.Add(grower.Key, deereGrower);
            }
            else
            {
                deereGrower = _growers[grower.Key];
            }


            return deereGrower;
        }

        internal IFarm CreateFarm(Farm farm, Grower grower, mpnDiagnostics diagnostics)
        {
            // Ensure the Grower exist for this farm
            if (!_growers.ContainsKey(grower.Key))
                CreateGrower(grower);

            // The grower is always in _growers at this point. The null check below only covers a
            // null client coming back from the factory.
            IClient currentGrower = _growers[grower.Key];

            // You can only add farms to growers that exist on the card
            IFarm deereFarm = null;
            if (currentGrower != null)
            {

                // A farm key already seen returns the stored farm and keeps its original grower,
                // even if a different grower is passed in.
                if (!_farms.ContainsKey(farm.Key))
                {

                    string safeName = GetSafeName(farm.Name, UniqueFarmNameFactory);

                    deereFarm = Factory.CreateFarm(farm.Key, safeName, currentGrower);
                    Card.Setup.Farms.Add(deereFarm);
                    _farms.Add(farm.Key, deereFarm);
                }
                else
                {
                    deereFarm = _farms[farm.Key];
                }
            }

            return deereFarm;
        }

        internal IField CreateField(Field field, Farm farm, Grower grower, mpnDiagnostics diagnostics)
        {
            // The area is built from ReportedAcres in the "ac" unit before the duplicate check. It
            // is only used when a new field is created.
            RepresentationSystem.VariableNumber fieldArea = new RepresentationSystem.VariableNumber("vrReportedFieldArea", new UnitSystem.BaseNumber(field.ReportedAcres, UnitSystem.UnitSystemManager.Instance.UnitOfMeasures["ac"]));
            IFarm deereFarm = null;

            // When the farm is missing it is created on demand, and CreateFarm in turn creates the
            // grower if needed.
            if (_farms.ContainsKey(farm.Key))
            {
                deereFarm = _farms[farm.Key];
            }
            else
            {
                deereFarm = CreateFarm(farm, grower, diagnostics);
            }

            IField deereField = null;
            if (!_fields.ContainsKey(field.Key))
            {
                string safeName = GetSafeName(field.Name, UniqueFieldNameFactory);
                deereField = Factory.CreateField(field.Key, safeName, deereFarm, fieldArea);
                Card.Setup.Fields.Add(deereField);
                _fields.Add(field.Key, deereField);

                // The boundary is written immediately through its own field import/export stream.
                // This stream is separate from the prescription streams kept in
                // _deereFieldRxCatalogs.
                if (ExportBoundaries && field.BoundaryGeometry != null)
                {
                    var boundary = CreateBoundary(field.BoundaryGeometry, field.Key);

                    var exportStream = Factory.CreateFieldImportExportStream(deereField);
                    exportStream.Boundary = boundary;
                    exportStream.Export();
                }
            }
            else
            {
                deereField = _fields[field.Key];
            }

            return deereField;
        }

        /// <summary>
        /// Builds a field boundary in geographic degrees. It sets the MBR from the geometry extent,
        /// passed as MaxY, MinY, MaxX, MinX, creates a polygon vector layer with five integer
        /// columns, then adds one shape for the outer ring and one per hole. Geometry that is not
        /// an mpnRegion, or whose land-bridge result is null, yields a boundary with extent and
        /// columns but no shapes.
        /// </summary>
        private IBoundary CreateBoundary(mpnGeometry geometry, Guid domainKey)
        {
            var srcMBR = mpnExtent.Create(geometry);
            var deereMBR = Factory.CreateMBR(srcMBR.MaxY, srcMBR.MinY, srcMBR.MaxX, srcMBR.MinX);
            var boundary = Factory.CreateBoundary(JohnDeere.EIC.Models.RCD.Enums.BoundaryType.FieldBoundary, domainKey, deereMBR);
            boundary.GeometryType = GeometryType.Vector;
            // Uses representation 1028, member 5131. The member's DomainTag is later written into
            // the TagType column of every shape.
            boundary.SignalType = CreateDefinedType(1028, 5131);

            var degreeUnit = UnitSystem.UnitSystemManager.Instance.UnitOfMeasures["arcdeg"];
            var vectorLayer = new DefPolygonShapeLayer(degreeUnit, degreeUnit);
            vectorLayer.SourceProjection = new GeographicProjection();

            // Columns are added to the layer before it becomes the boundary's ShapeLayer.
            // CreateBoundary sets them by column type through this dictionary.
            boundary.SpatialColumns = CreateBoundaryColumns(vectorLayer);
            boundary.ShapeLayer = vectorLayer;

            // CombineWithLandBridges(0.1) supplies a result with a Shell and Holes, which is the
            // form the ring writing below needs.
            var shell = (geometry as mpnRegion)?.CombineWithLandBridges(0.1);
            if (shell != null)
            {
                // Column values set right after NewShape apply to that shape. The outer ring gets
                // ObjectType 0 and LocalID 0.
                var shape = boundary.ShapeLayer.NewShape();
                boundary.SpatialColumns[BoundaryColumnType.ObjectType].Value = 0;
                boundary.SpatialColumns[BoundaryColumnType.LocalID].Value = 0;
                boundary.SpatialColumns[BoundaryColumnType.FillColor].Value = 255;
                boundary.SpatialColumns[BoundaryColumnType.StrokeColor].Value = 255;
                boundary.SpatialColumns[BoundaryColumnType.TagType].Value = ((Representation)boundary.SignalType.EnumerationMember).DomainTag;
                AddRing(shape, shell.Shell);
                int index = 0;
                foreach (var hole in shell.Holes)
                {
                    var holeShape = boundary.ShapeLayer.NewShape();
                    // Holes get ObjectType 2 and a LocalID equal to their zero-based position. For
                    // a region with two holes the three shapes carry LocalIDs 0, 0 and 1.
                    boundary.SpatialColumns[BoundaryColumnType.ObjectType].Value = 2;
                    boundary.SpatialColumns[BoundaryColumnType.LocalID].Value = index;
                    boundary.SpatialColumns[BoundaryColumnType.FillColor].Value = 255;
                    boundary.SpatialColumns[BoundaryColumnType.StrokeColor].Value = 255;
                    boundary.SpatialColumns[BoundaryColumnType.TagType].Value = ((Representation)boundary.SignalType.EnumerationMember).DomainTag;
                    AddRing(holeShape, hole);

                    // Each hole also gets an interior attribute whose ID matches its LocalID. It
                    // is named "Hole 0", "Hole 1" and so on, and marked not passable and as a
                    // driven headland.
                    var holeAttr = Factory.CreateBoundaryAttribute(false);
                    holeAttr.ID = index;
                    holeAttr.Name = $"Hole {index}";
                    holeAttr.IsPassable = false;
                    holeAttr.IsDrivenHeadland = true;
                    boundary.InteriorBoundaryAttributes.Add(holeAttr);

                    index++;
                }

            }

            return boundary;
        }

        /// <summary>
        /// Appends one part to the shape and writes the vertices in the order given, with X as
        /// longitude and Y as latitude.
        /// </summary>
        private static void AddRing(IShape shape, IEnumerable<mpnPoint> vertices)
        {
            var part = shape.NewPart();
            foreach (var point in vertices)
            {
                part.NewPoint().SetXY(point.Longitude, point.Latitude);
            }
        }


        /// <summary>
        /// ObjectType and LocalID use AddSpatialValueInt32, while the two colour columns and
        /// TagType use AddSpatialICValueInt32. Each column is added to the layer once, when this
        /// method runs.
        /// </summary>
        private static IDictionary<BoundaryColumnType, ISpatialValueInt32> CreateBoundaryColumns(DefShapeLayerBase layer)
        {
            return new Dictionary<BoundaryColumnType, ISpatialValueInt32>
            {
                [BoundaryColumnType.ObjectType] = layer.AddSpatialValueInt32(),
                [BoundaryColumnType.LocalID] = layer.AddSpatialValueInt32(),
                [BoundaryColumnType.FillColor] = layer.AddSpatialICValueInt32(),
                [BoundaryColumnType.StrokeColor] = layer.AddSpatialICValueInt32(),
                [BoundaryColumnType.TagType] = layer.AddSpatialICValueInt32(),
            };
        }

        /// <summary>
        /// Looks up representation domainID and its member domainTag. The cast throws
        /// InvalidCastException if that representation is not a DefinedRepresentation.
        /// </summary>
        private static DefinedTypeValue CreateDefinedType(int domainID, int domainTag)
        {
            var domain = (DefinedRepresentation)RepresentationManager.Instance.Representations[domainID];
            var EnumMem = domain.EnumerationMembers[domainTag];
            return new DefinedTypeValue(domain, EnumMem);
        }

        /// <summary>
        /// Returns null rather than throwing for a field that was never exported. CreateRxProduct
        /// relies on this to skip prescriptions for such fields.
        /// </summary>
        public IField GetDeereField(Guid key)
        {
            if (_fields.ContainsKey(key))
                return _fields[key];
            return null;
        }


        // Crops

        public mpnDiagnostics CreateCrops()
        {
            mpnDiagnostics diagnostics = new mpnDiagnostics();

            foreach (Crop crop in Export.ResourceCatalog.Crops)
            {
                // Each crop receives only the catalog products that are Seed products pointing at
                // it; these are its candidate varieties. A crop with 60 such products gets none of
                // them exported here; see CreateVarieties.
                CreateCrop(crop, Export.ResourceCatalog.Products.Where(p => p.ProductType == ProductType.Seed && p.SeedCrop != null && p.SeedCrop.Key == crop.Key), diagnostics);

            }
            return diagnostics;

        }
        public ICrop GetDeereCrop(Guid key)
        {
            if (_crops.ContainsKey(key))
                return _crops[key];
            else
                return null;
        }

        public IProduct GetDeereProduct(Guid key)
        {
            if (_products.ContainsKey(key))
                return _products[key];
            else
                return null;
        }
        /// <summary>
        /// Maps the crop by Name, then by CommodityName, to a GSCrop. An unmapped crop is skipped
        /// with a warning and its varieties are never added.
        /// </summary>
        private void CreateCrop(Crop crop, IEnumerable<Product> seedVarieties, mpnDiagnostics diagnostics)
        {
            GSCrop gsCrop = _gsCrops.TextToGSCrop(crop.Name);

            if (gsCrop == null && crop.CommodityName != null)
            {
                gsCrop = _gsCrops.TextToGSCrop(crop.CommodityName);
            }

            if (gsCrop != null)
            {
                // Add the crop to the setup
                ICrop deereCrop = null;

                // An existing card crop with the same legacy tag is reused. Two source crops that
                // map to one GSCrop therefore share one card crop and both add their varieties to
                // it, but only the first is entered in _crops.
                deereCrop = FindCropByLegacyID(gsCrop.Tag);

                if (deereCrop == null)
                {
                    string safeName = GetSafeName(crop.Name, UniqueCropNameFactory);

                    // The card crop is keyed by the GSCrop's GS2ID, not by the source crop key.
                    deereCrop = Factory.CreateCrop(gsCrop.GS2ID, safeName.Trim());
                    deereCrop.LastModified = System.DateTime.Now;
                    deereCrop.Active = true;
                    deereCrop.LegacyTag = gsCrop.Tag;
                    // Every new crop gets a weight of 56 lb per bushel and a standard payable
                    // moisture of 15.5 percent, whatever the crop.
                    deereCrop.Weight = new RepresentationSystem.VariableNumber("vrCropWeightVolume", new UnitSystem.BaseNumber(56, UnitSystem.UnitSystemManager.Instance.UnitOfMeasures["lb1bu-1"]));
                    deereCrop.StandardPayableMoisture = new RepresentationSystem.VariableNumber("vrStandardPayableMoisture", new UnitSystem.BaseNumber(15.5, UnitSystem.UnitSystemManager.Instance.UnitOfMeasures["prcnt"]));

                    if (!_crops.ContainsKey(crop.Key))
                    {
                        Card.Setup.Crops.Add(deereCrop);
                        _crops.Add(crop.Key, deereCrop);
                    }
                }

                // Varieties are added for reused crops as well as new ones.
                CreateVarieties(crop, deereCrop, seedVarieties);
            }
            else
            {
                // A crop with an empty name gets the generic warning instead of one that names it.
                if (crop.Name.Length > 0)
                {
                    diagnostics.Add(mpnDiagnosticType.Warning, "Crop " + crop.Name + " skipped.");
                }
                else
                {
                    diagnostics.Add(mpnDiagnosticType.Warning, "A crop w/o a name was skipped.");
                }
            }

        }

        /// <summary>
        /// !!! Pay attention to overrideSuppression. By default, this is FALSE which causes this method to be supressed
        /// when a crop contains more than 50 applicable varieties.   This is to prevent issues with Greensoft in that
        /// it will not import cards that contain too many varieties.
        /// </summary>
        /// <param name="crop"></param>
        /// <param name="rcdCrop"></param>
        /// <param name="selectedVarieties"></param>
        /// <param name="overrideSuppression"></param>
        internal void CreateVarieties(Crop crop, ICrop rcdCrop, IEnumerable<Product> selectedVarieties, bool overrideSuppression = false)
        {
            // Greensoft will not import a card with >50 varieties, so we need to 
            // supress this behavior if >50 varieties are encountered for a given crop.
            if ((selectedVarieties.Count() < 50) || (overrideSuppression))
            {

                // Add varieties to the card
                foreach (Product variety in selectedVarieties)
                {
                    // Keys already exported are skipped. A retry with overrideSuppression
                    // therefore adds only the missing varieties.
                    if (!_products.ContainsKey(variety.Key))
                    {
                        // Products for other crops are filtered out here as well. This lets
                        // CreateVarietyLocatorLayer pass a list that mixes crops.
                        if (variety.ProductType == ProductType.Seed && variety.SeedCrop.Key == crop.Key)
                        {
                            // The manufacturer is shortened to 20 characters without the
                            // uniqueness step, and becomes "Unknown" when empty. It is used only
                            // for the name reordering below; the brand comes from
                            // GetProductManufacturer.
                            string manufacturer = (variety.Manufacturer.IsNullOrEmpty()) ? "Unknown" : GetSafeName(variety.Manufacturer, null);
                            IBrand deereBrand = GetProductManufacturer(variety);

                            string varietyName = variety.Name;
                            // If manufacturer name is in name, put it at the end
                            if (variety.Name.Length > 20 && variety.Name.Contains(manufacturer) && manufacturer.Trim().Length > 0)
                            {
                                // A long name that contains the manufacturer gets it moved to the
                                // end. For example, "Acme 1234 Early Maturity Hybrid" becomes "
                                // 1234 Early Maturity Hybrid Acme", which GetSafeName then cuts to
                                // "1234 Early Maturity".
                                varietyName = variety.Name.Replace(manufacturer, "") + " " + manufacturer;
                            }

                            // The safe name is registered under the reordered name, not the
                            // product's original Name.
                            string safeName = GetSafeName(varietyName, UniqueProductNameFactory);
                            if (!_safeProductNames.ContainsKey(varietyName))
                            {
                                _safeProductNames.Add(varietyName, safeName);
                            }

                            if (!_products.ContainsKey(variety.Key))
                            {
                                var deereVariety = Factory.CreateCropVariety(variety.Key, safeName);
                                deereVariety.Active = true;
                                deereVariety.Brand = deereBrand;
                                // The variety is attached to the crop's Varieties and is also
                                // added to Setup.Products and _products, so later lookups by key
                                // find it.
                                rcdCrop.Varieties.Add(deereVariety);

                                IProduct deereProduct = deereVariety as IProduct;
                                Card.Setup.Products.Add(deereProduct);
                                _products.Add(variety.Key, deereProduct);
                            }

                        }
                    }
                }

            }
            else
            {
                // The threshold is strict. A crop with 49 candidates has all of them exported; a
                // crop with 50 or more has all of them dropped, and this flag is the only record
                // of it.
                AreSomeSeedVarietiesSuppressed = true;
            }

        }


        /// <summary>
        /// Scans the card's crops by LegacyTag and returns the first match, or null.
        /// </summary>
        private ICrop FindCropByLegacyID(int legacyID)
        {
            foreach (ICrop crop in Card.Setup.Crops)
            {
                if (crop.LegacyTag == legacyID)
                    return crop;
            }
            return null;
        }


        // Products

        internal mpnDiagnostics CreateProducts()
        {
            // Fertilizers go first, then chemicals, then mixes. Mix components and carriers are
            // found with Card.Setup.FindProduct, so they must already be on the card.
            mpnDiagnostics diagnostics = new mpnDiagnostics();
            bool chemicalsFound = false;

            // Add fertilizers
            foreach (Product fertilizer in Export.ResourceCatalog.Products.Where(p => p.ProductType == ProductType.Fertilizer))
            {
                CreateFertilizer(fertilizer, diagnostics);
            }

            // Add chemicals
            foreach (Product chemical in Export.ResourceCatalog.Products.Where(p => p.ProductType == ProductType.Chemical))
            {
                // Only the presence of Chemical products triggers the Water check below.
                // Fertilizers and mixes do not.
                chemicalsFound = true;
                CreateChemical(chemical, diagnostics);
            }

            // Add product mixes. Do these last so they can do a FindChemical
            List<Product> unhandledProductMixes = CreateProductMixes(Export.ResourceCatalog.Products.Where(p => p.ProductType == ProductType.Mix), diagnostics);

            // Attempt to add any mixes that could not get handled by first pass
            foreach (Product mix in unhandledProductMixes)
            {
                // This is the fallback for mixes the first pass rejected. Such a mix is added as a
                // single product: a fertilizer if any component is a fertilizer, otherwise a
                // chemical if any component is one. A mix of one chemical and two fertilizers
                // becomes a fertilizer, and a mix with neither kind of component is not added at
                // all.
                int fertilizerSources = 0;
                int chemicalSources = 0;

                foreach (MixComponent component in mix.MixComponents)
                {
                    if (component.Product.ProductType == ProductType.Fertilizer)
                    {
                        fertilizerSources += 1;
                    }
                    else if (component.Product.ProductType == ProductType.Chemical)
                    {
                        chemicalSources += 1;
                    }
                }

                if (fertilizerSources > 0)
                {
                    CreateFertilizer(mix, diagnostics);
                }
                else if (chemicalSources > 0)
                {
                    CreateChemical(mix, diagnostics);
                }
            }

            // If chemicals are found, create the water chemical and add it.
            if (chemicalsFound)
            {
                // A chemical with "water" in its name already counts as water. CreateWater also
                // checks the card itself for one.
                if (!_isWaterAdded)
                {
                    CreateWater();
                }
            }

            return diagnostics;
        }

        /// <summary>
        /// Returns the Unknown Brand when the product has no ManufacturerKey. Otherwise it returns
        /// the card brand with that key, creating one from Manufacturer, shortened and not made
        /// unique, when it is missing. A product with a key but no manufacturer name and no
        /// existing brand gets null.
        /// </summary>
        private IBrand GetProductManufacturer(Product product)
        {
            IBrand manufacturer;
            if (!product.ManufacturerKey.HasValue)
                manufacturer = Card.Setup.FindBrand(_unknownBrandKey);
            else
            {
                manufacturer = Card.Setup.FindBrand(product.ManufacturerKey.Value);
                if (manufacturer == null && product.Manufacturer.IsNotNullOrEmpty())
                {
                    manufacturer = Factory.CreateBrand(product.ManufacturerKey.Value, GetSafeName(product.Manufacturer, null));
                    Card.Setup.Brands.Add(manufacturer);
                }
            }

            return manufacturer;
        }

        /// <summary>
        /// First pass over the mixes. Each one becomes a product mix with a carrier and rated
        /// components. Any exception logs a warning and moves the mix into the returned list for
        /// the single-product fallback in CreateProducts.
        /// </summary>
        private List<Product> CreateProductMixes(IEnumerable<Product> productMixes, mpnDiagnostics diagnostics)
        {
            List<Product> unhandledProductMixes = new List<Product>();

            foreach (Product productMix in productMixes)
            {
                try
                {
                    // Create a mix 
                    IProductMix solutionProductMix = null;
                    VariableNumber totalRate = null;
                    VariableNumber solutionRate = null;
                    List<IProductMixComponent> components = new List<IProductMixComponent>();
                    IProductMixCarrier carrier = null;

                    // Find the carrier as the first material where IsCarrier == true
                    Product carrierProduct = productMix.MixComponents.FirstOrDefault(p => p.IsCarrier);

                    if (carrierProduct != null)
                    {
                        // Locate or create
                        IProduct deereCarrierProduct = Card.Setup.FindProduct(carrierProduct.Key);
                        // The carrier product's brand is overwritten with the mix's manufacturer
                        // brand.
                        deereCarrierProduct.Brand = GetProductManufacturer(productMix);
                        try
                        {
                            carrier = Factory.CreateProductMixCarrier(deereCarrierProduct);
                        }
                        catch (Exception ex)
                        {
                            diagnostics.Add(mpnDiagnosticType.Warning, string.Format("Unable to create Deere Carrier product for {0}.   Ensure carrier is valid.", carrierProduct.Name), "GS Card Writer Product Mixes", string.Empty, ex);
                            // Rethrowing lets the outer catch queue the mix for the fallback, so
                            // this case produces two warnings.
                            throw;
                        }

                        foreach (MixComponent component in productMix.MixComponents.Where(c => !c.IsCarrier))
                        {
                            // Locate or create the product
                            IProduct deereProduct = Card.Setup.FindProduct(component.Product.Key);
                            IProductMixComponent mixComponent = null;
                            // The rate is built from each component's form, quantity and unit. A
                            // null rate here means the component is left out below; it does not
                            // fail the mix.
                            solutionRate = GetProductMixSolutionRate(component.Product.ProductForm, component.Quantity, component.QuantityUnit.GetUnit(), diagnostics);

                            if (carrier != null & solutionRate != null)
                            {
                                mixComponent = Factory.CreateProductMixComponent(deereProduct, solutionRate);
                            }
                            if (mixComponent != null)
                            {
                                components.Add(mixComponent);
                            }
                        }
                    }

                    // The total rate uses the mix's own form and quantity. It can be null for the
                    // same reasons as a component rate.
                    totalRate = GetProductMixSolutionRate(productMix.ProductForm, productMix.MixTotalQuantity, productMix.MixTotalQuanityUnit.GetUnit(), diagnostics);

                    string safeName = GetSafeName(productMix.Name, UniqueProductNameFactory);
                    if (!_safeProductNames.ContainsKey(productMix.Name))
                    {
                        _safeProductNames.Add(productMix.Name, safeName);
                    }
                    // The mix is registered with the components that had rates. When no carrier
                    // was found, the component list is empty and MixCarrier stays null.
                    solutionProductMix = Factory.CreateProductMix(productMix.Key, safeName, totalRate, components);
                    if (solutionProductMix != null)
                    {
                        // Forms other than Liquid and Dry leave MaterialClassification at the
                        // factory's value.
                        if (productMix.ProductForm == ProductForm.Liquid) solutionProductMix.MaterialClassification = MaterialClassification.Liquid;
                        else if (productMix.ProductForm == ProductForm.Dry) solutionProductMix.MaterialClassification = MaterialClassification.Solid;
                        solutionProductMix.MixCarrier = carrier;
                        solutionProductMix.Active = true;
                        solutionProductMix.LastModified = System.DateTime.Now;
                        solutionProductMix.Locked = false;

                        Card.Setup.ProductMixes.Add(solutionProductMix);
                    }
                    else
                    {
                        // A null mix from the factory is treated as a failure, which sends the mix
                        // to the fallback.
                        throw new ApplicationException($"Failed to add Deere Product Mix: {productMix}");
                    }
                }
                catch (Exception ex)
                {
                    diagnostics.Add(mpnDiagnosticType.Warning, $"Unable to add Deere Product Mix: {productMix}.  Mix will be added as a single product. ", string.Empty, string.Empty, ex);
                    unhandledProductMixes.Add(productMix);
                }
            }

            return unhandledProductMixes;
        }

        /// <summary>
        /// Products with Unspecified form are skipped without a diagnostic, and keys already
        /// exported are skipped too. Any exception becomes an Error diagnostic labelled with the
        /// product name, and the product is left off the card.
        /// </summary>
        private void CreateFertilizer(Product product, mpnDiagnostics diagnostics)
        {
            try
            {
                if (product.ProductForm != ProductForm.Unspecified)
                {
                    if (!_products.ContainsKey(product.Key))
                    {
                        string safeName = GetSafeName(product.Name, UniqueProductNameFactory);
                        if (!_safeProductNames.ContainsKey(product.Name))
                        {
                            _safeProductNames.Add(product.Name, safeName);
                        }
                        // Takes the "Fertilizer" entry from Card.Setup.ProductTypes. It is null
                        // when no entry of that name is in that list.
                        IFertilizer deereFertilizer = Factory.CreateFertilizer(product.Key, safeName, FindFertilizerType("Fertilizer"));
                        deereFertilizer.Brand = GetProductManufacturer(product);
                        deereFertilizer.Active = true;
                        deereFertilizer.LastModified = System.DateTime.Now;

                        if (product.ProductForm == ProductForm.Liquid)
                            deereFertilizer.MaterialClassification = MaterialClassification.Liquid;
                        else if (product.ProductForm == ProductForm.Dry)
                            deereFertilizer.MaterialClassification = MaterialClassification.Solid;
                        else
                        {
                            // Forms other than Liquid and Dry, such as Seed, are still added, but
                            // with a warning and no classification.
                            diagnostics.Add(mpnDiagnosticType.Warning, "Unexpected Fertilizer Type");
                        }

                        Card.Setup.Fertilizers.Add(deereFertilizer);
                        _products.Add(product.Key, deereFertilizer);
                    }

                }

            }
            catch (Exception ex)
            {
                diagnostics.Add(mpnDiagnosticType.Error, "Error adding fertilizer: " + ex.Message, product.Name, "", ex);
            }

        }

        /// <summary>
        /// Wraps any lookup exception in a general Exception. FindComponent catches it, so there a
        /// failed fertilizer lookup ends the search with null.
        /// </summary>
        private IFertilizer FindFertilizer(Guid erid)
        {
            try
            {
                return Card.Setup.FindFertilizer(erid);
            }
            catch (Exception ex)
            {
                throw new Exception("The fertilizer has not been loaded", ex);
            }


        }

        /// <summary>
        /// Case-insensitive match on Name over Card.Setup.ProductTypes. Returns null when nothing
        /// matches.
        /// </summary>
        private IProductType FindFertilizerType(string fertTypeName)
        {
            foreach (IProductType item in Card.Setup.ProductTypes)
            {
                if (item.Name.Equals(fertTypeName, StringComparison.OrdinalIgnoreCase))
                    return item;
            }

            return null;

        }

        /// <summary>
        /// Any product whose lowercased name contains "water" becomes a Carrier-type chemical and
        /// sets _isWaterAdded. Every other chemical gets the Herbicide type, whatever its use.
        /// </summary>
        private void CreateChemical(Product product, mpnDiagnostics diagnostics)
        {
            try
            {
                if (product.ProductForm != ProductForm.Unspecified)
                {
                    if (!_products.ContainsKey(product.Key))
                    {
                        IProductType deereChemType = null;
                        if (product.Name.ToLower().Contains("water"))
                        {
                            deereChemType = FindChemicalType("Carrier");
                            _isWaterAdded = true;
                        }
                        else
                        {
                            deereChemType = FindChemicalType("Herbicide");
                        }

                        string safeName = GetSafeName(product.Name, UniqueProductNameFactory);
                        if (!_safeProductNames.ContainsKey(product.Name))
                        {
                            _safeProductNames.Add(product.Name, safeName);
                        }

                        IChemical deereChemical = Factory.CreateChemical(product.Key, safeName, deereChemType);
                        deereChemical.Brand = GetProductManufacturer(product);
                        deereChemical.Active = true;
                        deereChemical.LastModified = System.DateTime.Now;

                        if (product.ProductForm == ProductForm.Liquid)
                        {
                            deereChemical.MaterialClassification = MaterialClassification.Liquid;
                        }
                        else if (product.ProductForm == ProductForm.Dry)
                        {
                            deereChemical.MaterialClassification = MaterialClassification.Solid;
                        }

                        Card.Setup.Chemicals.Add(deereChemical);
                        _products.Add(product.Key, deereChemical);
                    }

                }

            }
            catch (Exception ex)
            {
                // The product is left off the card and only an Error diagnostic records it.
                diagnostics.Add(mpnDiagnosticType.Error, ex.Message, "Deere Card Exporter", "AddChemicals", ex);
            }

        }

        /// <summary>
        /// Adds a Carrier chemical named exactly "Water" with a fixed key, unless the card already
        /// has a chemical with that exact name. This comparison is case-sensitive, unlike the
        /// "water" test in CreateChemical.
        /// </summary>
        private void CreateWater()
        {
            // Water may already exist on the card, bail if it is
            if (Card.Setup.Chemicals.FirstOrDefault(item => item.Name == "Water") == null)
            {
                IChemical water = Factory.CreateChemical(new System.Guid("{B8E65341-516D-4BC1-AD45-59A96982D9E4}"), "Water", this.FindChemicalType("Carrier"));
                water.LastModified = System.DateTime.Now;
                water.Active = true;
                Card.Setup.Chemicals.Add(water);
            }
        }

        /// <summary>
        /// Wraps lookup exceptions in a general Exception, the same way FindFertilizer does.
        /// </summary>
        private IChemical FindChemical(Guid erid)
        {
            try
            {
                return Card.Setup.FindChemical(erid);
            }
            catch (Exception ex)
            {
                throw new Exception("The chemical has not been loaded", ex);
            }

        }

        /// <summary>
        /// Case-insensitive match on Name over Card.Setup.ChemicalTypes. Returns null when nothing
        /// matches, and Factory.CreateChemical then receives a null type.
        /// </summary>
        private IProductType FindChemicalType(string chemTypeName)
        {
            foreach (IProductType item in Card.Setup.ChemicalTypes)
            {
                if (item.Name.Equals(chemTypeName, StringComparison.OrdinalIgnoreCase))
                    return item;
            }

            return null;

        }

        /// <summary>
        /// Tries chemicals, then fertilizers, then crop varieties, and returns the first hit.
        /// Product mixes are not among the lists searched. Any exception yields null, so callers
        /// cannot tell a failed lookup from a miss.
        /// </summary>
        private IProduct FindComponent(Guid erid)
        {
            IProduct component = null;

            try
            {
                component = FindChemical(erid);
                if (component != null)
                {
                    return component;
                }

                component = FindFertilizer(erid);
                if (component != null)
                {
                    return component;
                }

                component = FindVariety(erid) as IProduct;
                if (component != null)
                {
                    return component;
                }

                return null;
            }
            catch
            {
                return null;
            }

        }

        /// <summary>
        /// Any exception from the card lookup becomes null.
        /// </summary>
        internal ICropVariety FindVariety(Guid erid)
        {
            try
            {
                ICropVariety foundVariety = Card.Setup.FindCropVariety(erid);
                return foundVariety;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Converts the unit to its DecimalRatio UOM and maps it to a card BaseNumber. The number
        /// is labelled as a mass rate for Dry or a liquid rate for Liquid. Any other form or a
        /// failed unit mapping returns null, and exceptions become Information diagnostics.
        /// </summary>
        private static RepresentationSystem.VariableNumber GetProductMixSolutionRate(ProductForm form, double quantity, mpnUnits quantityUnit, mpnDiagnostics diagnostics)
        {
            RepresentationSystem.VariableNumber solutionRate = null;

            try
            {
                mpnUnits toUnit = quantityUnit.GetUOM(mpnUnits.DecimalRatio).Unit;
                BaseNumber number = TorraNorToDeereBaseNumber(quantity, toUnit, diagnostics);

                if (number != null)
                {
                    if (form == ProductForm.Dry)
                    {
                        solutionRate = new RepresentationSystem.VariableNumber("vrSolutionRateMass", number);
                    }
                    else if (form == ProductForm.Liquid)
                    {
                        solutionRate = new RepresentationSystem.VariableNumber("vrSolutionRateLiquid", number);
                    }
                }
            }
            catch (Exception ex)
            {
                diagnostics.Add(mpnDiagnosticType.Information, "Form/unit error: " + Enum.GetName(typeof(ProductForm), form) + " / " + quantity, string.Empty, string.Empty, ex);
            }

            return solutionRate;
        }

        /// <summary>
        /// Looks the card unit up by the string GetDeereUnitString returns. An unknown unit string
        /// throws inside the try and returns null with an Information diagnostic.
        /// </summary>
        private static BaseNumber TorraNorToDeereBaseNumber(double value, mpnUnits unit, mpnDiagnostics diagnostics)
        {
            try
            {
                string unitString = unit.GetDeereUnitString();
                return new BaseNumber(value, UnitSystem.UnitSystemManager.Instance.UnitOfMeasures[unitString]);
            }
            catch (Exception ex)
            {
                diagnostics.Add(mpnDiagnosticType.Information, "TorraNor to Deere UOM Failed: " + value + " " + Enum.GetName(typeof(mpnUnits), unit), string.Empty, string.Empty, ex);
                return null;
            }
        }

        // Tasks

        internal void CreateTasks()
        {
            // Tasks carry no diagnostics, unlike the other Execute steps.
            foreach (FieldTask task in Export.ResourceCatalog.Tasks)
            {
                CreateTask(task);
            }
        }

        private void CreateTask(FieldTask task)
        {
            // Tasks with empty names are skipped silently, and keys already seen are skipped as
            // well.
            if (task.Name.Length > 0)
            {
                if (!_tasks.ContainsKey(task.Key))
                {
                    ITask deereTask = Factory.CreateTask(task.Key, GetSafeName(task.Name, UniqueTaskNameFactory));
                    deereTask.LastModified = System.DateTime.Now;
                    deereTask.Active = true;

                    Card.Setup.Tasks.Add(deereTask);
                    _tasks.Add(task.Key, deereTask);
                }
            }
        }

        // Rxs

        internal mpnDiagnostics CreateRx(Rx rx)
        {

            // Each attribute of the prescription becomes its own layer on the field's export
            // stream.
            mpnDiagnostics diagnostics = new mpnDiagnostics();
            foreach (RxAttribute recipe in rx.Attributes)
            {
                CreateRxProduct(rx, rx.Field, recipe, rx.SourceFeatureSet, diagnostics);
            }

            return diagnostics;
        }

        private void CreateRxProduct(Rx rx, Field domain, RxAttribute rxAttribute, GIS.Data.mpnGISFeatureSet featureSet, mpnDiagnostics diagnostics)
        {
            // A feature set that is not already a surface is rasterized onto a cartesian grid with
            // 9.144 m cells over the field boundary, then merged into it.
            var surface = featureSet as mpnGISSurfaceFeatureSet;
            if (surface == null)
            {
                const double desiredCellSizeInMeters = 9.144;
                surface = new mpnGISCartesianSurfaceFeatureSet(domain.BoundaryGeometry, desiredCellSizeInMeters);
                new mpnGISSpatialMerger(surface.Constraint).Merge(surface, featureSet);
            }

            // Output is replaced for every attribute. After CreateRx it therefore reflects the
            // last attribute processed.
            rx.Output = new RxOutput(surface);
            rx.Output.FinalRxPath = OutputPath;

            // Uses the card name of the product whose source name equals the attribute id.
            // Otherwise it falls back to the first 20 characters of the attribute id.
            string safeName = _safeProductNames.TryGetValue(rxAttribute.AttributeId, TorraNor.Utilities.mpnStringEx.Left(rxAttribute.AttributeId, 20));

            bool exportSuccess = false;

            // Fields not exported through CreateDomains make this method do nothing and add no
            // diagnostic.
            IField deereField = GetDeereField(domain.Key);
            if (deereField != null)
            {
                // All layers of one field go through the same cached stream. Errors inside
                // GetDeereFieldRxCatalog return null with a warning.
                IFieldExportStream deereExportStream = GetDeereFieldRxCatalog(deereField.ID, diagnostics);

                IMBR deereExtent = Factory.CreateMBR(surface.Extent.MaxY, surface.Extent.MinY, surface.Extent.MaxX, surface.Extent.MinX);

                var desiredUnit = rxAttribute.RateUnit.GetUnit();

                // An empty surface produces no layer and no export.
                if (surface.Count > 0)
                {
                    IPrescriptionData deereRxData = GetDeereRxData(rxAttribute, surface, deereField, desiredUnit, diagnostics);
                    if (deereRxData != null)
                    {
                        DefRasterGridLayer deereRxRaster = GetDeereRxRaster(deereRxData, surface, rxAttribute, diagnostics);

                        if (deereRxRaster != null)
                        {
                            // Each layer gets a new random key and uses the safe name both as its
                            // name and as its FileName.
                            IPrescriptionLayer deereRxLayer = Factory.CreateRxLayer(Guid.NewGuid(), safeName, new System.Guid(deereField.ID.ToString()), deereExtent);
                            deereRxLayer.GeometryType = GeometryType.Raster;
                            deereRxLayer.FileName = safeName;
                            deereRxLayer.MBR = deereExtent;
                            deereRxLayer.Data = deereRxData;

                            deereRxLayer.RasterLayer = deereRxRaster;

                            deereExportStream.PrescriptionLayers.Add(deereRxLayer);
                            exportSuccess = true;

                        }


                    }
                }

                // Export runs after each successful layer. The stream's PrescriptionLayers list
                // still holds the layers added earlier for the same field.
                if (exportSuccess) deereExportStream.Export();
            }
        }

        /// <summary>
        /// Builds the prescription data header: it picks the control and data-plane names from the
        /// product form and type, sets the units, and sets the out-of-field and loss-of-GPS rates.
        /// Every failure, including a product missing from the card, becomes a warning and a null
        /// result, which makes CreateRxProduct skip the layer.
        /// </summary>
        private IPrescriptionData GetDeereRxData(RxAttribute rxAttribute, mpnGISSurfaceFeatureSet surface, IField field, mpnUnits desiredUnit, mpnDiagnostics diagnostics)
        {
            IPrescriptionData deereRxData = null;

            // Create the Rx data table
            try
            {
                string appRateControl = "";
                string appRateDataValue = "";
                PrescriptionType CropProdType = PrescriptionType.None;

                if (rxAttribute.Product != null)
                {
                    ICropVariety deereVariety = FindVariety(rxAttribute.Product.Key);
                    // Both lookups run, so a seed product can be found as a variety and, through
                    // FindComponent's variety step, as a component.
                    IProduct deereComponent = FindComponent(rxAttribute.Product.Key);

                    // Throwing here sends control to the catch below, which records the message as
                    // a warning.
                    if (deereVariety == null & deereComponent == null)
                    {
                        throw new ApplicationException("Rx Product is missing from the ResourceDataSet");
                    }
                    else if (deereVariety != null | deereComponent != null)
                    {
                        // Form decides the mapping. Seed maps to a seed-count control and
                        // PrescriptionType.Seed. Dry seed maps to a seed-mass control and
                        // Variable, while other dry products map to an application-mass control
                        // and None. Liquid maps to a volume control and Fertilizer. Any other form
                        // falls back to a mass control with "UnknownAppRate".
                        if (rxAttribute.Product.ProductForm == ProductForm.Seed)
                        {
                            appRateControl = "vrSeedRateSeedsControl";
                            appRateDataValue = "SeedingCountRate";
                            CropProdType = PrescriptionType.Seed;
                        }
                        else if (rxAttribute.Product.ProductForm == ProductForm.Dry)
                        {
                            if (rxAttribute.Product.ProductType == ProductType.Seed)
                            {
                                appRateControl = "vrSeedRateMassControl";
                                appRateDataValue = "DryAppRate";
                                CropProdType = PrescriptionType.Variable;
                            }
                            else
                            {
                                appRateControl = "vrAppRateMassControl";
                                appRateDataValue = "DryAppRate";
                                CropProdType = PrescriptionType.None;
                            }
                        }
                        else if (rxAttribute.Product.ProductForm == ProductForm.Liquid)
                        {
                            appRateControl = "vrAppRateVolumeControl";
                            appRateDataValue = "LiquidAppRate";
                            CropProdType = PrescriptionType.Fertilizer;

                        }
                        else
                        {
                            appRateControl = "vrAppRateMassControl";
                            appRateDataValue = "UnknownAppRate";
                            CropProdType = PrescriptionType.None;
                        }


                        // The variety's ID is preferred when both lookups succeed.
                        if (deereVariety != null)
                            deereRxData = Factory.CreateRxData(appRateDataValue, deereVariety.ID, CropProdType);
                        else
                            deereRxData = Factory.CreateRxData(appRateDataValue, deereComponent.ID, CropProdType);

                        // Source and target units are the same: the card string for the
                        // attribute's RateUnit.
                        deereRxData.SourceUOM = desiredUnit.GetDeereUnitString();
                        deereRxData.TargetUOM = deereRxData.SourceUOM;

                        // The default rate is the surface's weighted average for the attribute
                        // unless the attribute gives a DefaultRate.
                        double defaultRate = surface.Attributes[rxAttribute.AttributeId].GetStats().WeightedAverage;
                        if (rxAttribute.DefaultRate.HasValue)
                        {
                            defaultRate = rxAttribute.DefaultRate.Value;
                        }

                        deereRxData.DataPlaneID = appRateDataValue;
                        // Out-of-field defaults to 0 and loss-of-GPS defaults to the default rate.
                        // With no explicit rates and a weighted average of 120, the out-of-field
                        // rate is 0 and the loss-of-GPS rate is 120, both in the source unit.
                        var outOfFieldRateValue = rxAttribute.OutOfFieldRate.HasValue ? rxAttribute.OutOfFieldRate.Value : 0;
                        var lossOfGpsRateValue = rxAttribute.LossOfGPSRate.HasValue ? rxAttribute.LossOfGPSRate.Value : defaultRate;
                        deereRxData.OutOfFieldRxRate = new RepresentationSystem.VariableNumber(appRateControl, new UnitSystem.BaseNumber(outOfFieldRateValue, UnitSystem.UnitSystemManager.Instance.UnitOfMeasures[deereRxData.SourceUOM]));
                        deereRxData.LossOfGpsRxRate = new RepresentationSystem.VariableNumber(appRateControl, new UnitSystem.BaseNumber(lossOfGpsRateValue, UnitSystem.UnitSystemManager.Instance.UnitOfMeasures[deereRxData.SourceUOM]));

                    }
                    else
                    {
                        diagnostics.Add(mpnDiagnosticType.Warning, "Product was not exported to EIC", field.Name, "GSCardWriter.CreateAPrescriptionDataValue()");
                    }

                }
                else
                {
                    // A prescription attribute without a product yields no data, so no layer is
                    // written for it.
                    diagnostics.Add(mpnDiagnosticType.Warning, "Product was not defined in setup", field.Name, "GSCardWriter.CreateAPrescriptionDataValue()");
                    deereRxData = null;
                }
            }
            catch (Exception ex)
            {
                diagnostics.Add(mpnDiagnosticType.Warning, ex.Message, field.Name, "GSCardWriter.CreateAPrescriptionDataValue()", ex);
                deereRxData = null;
            }

            return deereRxData;
        }

        /// <summary>
        /// Builds an empty raster grid whose extent is the surface extent in arc degrees and whose
        /// cell counts match the surface. Both prescription and variety rasters start from it.
        /// </summary>
        internal static DefRasterGridLayer GetDeereRaster(mpnGISSurfaceFeatureSet surface)
        {
            DefSpatialExtent deereRasterExtent = new DefSpatialExtent();

            deereRasterExtent.South = new BaseNumber(surface.Extent.MinY, UnitSystem.UnitSystemManager.Instance.UnitOfMeasures["arcdeg"]);
            deereRasterExtent.West = new BaseNumber(surface.Extent.MinX, UnitSystem.UnitSystemManager.Instance.UnitOfMeasures["arcdeg"]);
            deereRasterExtent.North = new BaseNumber(surface.Extent.MaxY, UnitSystem.UnitSystemManager.Instance.UnitOfMeasures["arcdeg"]);
            deereRasterExtent.East = new BaseNumber(surface.Extent.MaxX, UnitSystem.UnitSystemManager.Instance.UnitOfMeasures["arcdeg"]);

            int numXCells = surface.NumXCells;
            int numYCells = surface.NumYCells;

            return new DefRasterGridLayer(deereRasterExtent, numXCells, numYCells);
        }

        /// <summary>
        /// Fills the raster with small rate indices rather than rates. Each distinct rate is
        /// registered once in the rates map and its index is written to the cell; the map's rates
        /// are then copied into RxRates so an index resolves to its rate.
        /// </summary>
        private static DefRasterGridLayer GetDeereRxRaster(IPrescriptionData deereRxData, mpnGISSurfaceFeatureSet surface, RxAttribute rxAttribute, mpnDiagnostics diagnostics)
        {
            DefRasterGridLayer deereRasterLayer = GetDeereRaster(surface);

            var spatialValue = deereRasterLayer.AddSpatialValueInt32();
            // The spatial value is attached to the data before the cells are filled, and it is the
            // only column on this raster.
            deereRxData.SpatialValue = spatialValue;

            var defaultRateValue = rxAttribute.DefaultRate.HasValue ? rxAttribute.DefaultRate.Value : surface.Attributes[rxAttribute.AttributeId].GetStats().WeightedAverage;
            // The default rate is computed here the same way as in GetDeereRxData.
            var ratesMap = new mpnCardWriterIndexedRates(defaultRateValue, 250, true);

            for (int yIndex = 0; yIndex < surface.NumYCells; yIndex++)
            {
                for (int xIndex = 0; xIndex < surface.NumXCells; xIndex++)
                {
                    // SetCurrentCell must come before each value assignment, because spatialValue
                    // writes into whichever cell is current.
                    deereRasterLayer.SetCurrentCell(xIndex, yIndex);
                    var cell = surface[xIndex, yIndex];
                    // Missing or Skip cells get 255. Cells without a value for the attribute get
                    // the index of the default rate, and all others get the index of their own
                    // rate.
                    if (cell == null || cell.CellType == mpnSurfaceCellType.Skip)
                        spatialValue.Value = 255;
                    else if (cell[rxAttribute.AttributeId] == null)
                        spatialValue.Value = ratesMap.GetOrAddRate(defaultRateValue);
                    else
                    {
                        double rate = (double)cell[rxAttribute.AttributeId];

                        spatialValue.Value = ratesMap.GetOrAddRate(rate);
                    }

                }
            }

            if (deereRxData != null)
            {
                // Each rate lands at the position equal to its index, so the value stored in a
                // cell points at the right rate.
                for (int i = 0; i < ratesMap.Count; i++)
                {
                    // Insert at an index rather than adding in case the rates map has been 
                    // pre-populated with ratesMap.Add(5, 250)
                    deereRxData.RxRates.Insert((byte)i, ratesMap[i]);
                }
            }

            return deereRasterLayer;
        }

        /// <summary>
        /// Returns the cached stream for a field ID, or creates one and caches it. The search is
        /// linear over _deereFieldRxCatalogs. Any exception returns null with a warning.
        /// </summary>
        internal IFieldExportStream GetDeereFieldRxCatalog(Guid deereFieldID, mpnDiagnostics diagnostics)
        {
            try
            {
                foreach (IFieldExportStream item in _deereFieldRxCatalogs)
                {
                    if (item.FieldID.Equals(deereFieldID))
                    {
                        return item;
                    }
                }

                IFieldExportStream deereFieldRxCatalog = Factory.CreateFieldExportStream(deereFieldID);
                
                _deereFieldRxCatalogs.Add(deereFieldRxCatalog);
                return deereFieldRxCatalog;
            }
            catch (Exception ex)
            {
                diagnostics.Add(mpnDiagnosticType.Warning, "Find field catalog error: " + ex.Message, deereFieldID.ToString(), "GSCardWriter", ex);
                return null;
            }

        }

        // VarietyLocator

        public void CreateVarietyLocatorLayer(VarietyLayer varietyLayer, mpnDiagnostics diagnostics)
        {
            // Variety layers are written only for fields exported through CreateDomains. Other
            // fields log an error and end the call.
            if (!_fields.ContainsKey(varietyLayer.FieldKey))
            {
                diagnostics.Add(_logger, mpnDiagnosticType.Error, "Deere: No matching field for variety locator has been exported to the card image.", varietyLayer.Field?.Name ?? string.Empty);
                return;
            }

            var deereField = _fields[varietyLayer.FieldKey];

            if (!varietyLayer.SourceFeatureSet.Attributes.Contains("Variety"))
            {
                diagnostics.Add(_logger, mpnDiagnosticType.Error, "Variety Layer must include column 'Variety'.", varietyLayer.Field?.Name ?? string.Empty);
                return;
            }

            Dictionary<string, IProduct> VarietyProducts = new Dictionary<string, IProduct>();
            List<Guid> productKeysNotFoundInExportedProducts = new List<Guid>();

            // First pass over the features. Each distinct Variety value is parsed as a product key
            // and split into products already on the card and keys that still need to be created.
            foreach (var attribute in varietyLayer.SourceFeatureSet)
            {
                // The variety attribute contains the product key.
                string key = attribute["Variety"].ToString();
                // Caching by the raw string means an invalid value logs one error, no matter how
                // many features carry it.
                if (!VarietyProducts.ContainsKey(key))
                {
                    Guid productKey;
                    if (Guid.TryParse(key, out productKey))
                    {
                        // Check to see if that product has been exported
                        if (_products.ContainsKey(productKey))
                        {
                            IProduct rcdProduct = _products[productKey];
                            VarietyProducts.Add(key, rcdProduct);
                        }
                        else
                        {
                            // Check source products for those Products
                            productKeysNotFoundInExportedProducts.Add(productKey);
                        }
                    }
                    else
                    {
                        diagnostics.Add(_logger, mpnDiagnosticType.Error, "Deere: Invalid product key in Variety Locator layer.", varietyLayer.Field?.Name ?? string.Empty);
                    }
                }
            }

            if (productKeysNotFoundInExportedProducts.Any())
            {
                // When varieties were dropped by the count limit, the missing ones are created now
                // with overrideSuppression. Only the crop of the first missing product is used,
                // and CreateVarieties drops products of any other crop.
                if (AreSomeSeedVarietiesSuppressed)
                {
                    var applicableProducts = productKeysNotFoundInExportedProducts.Select(x => Export.ResourceCatalog.Products.First(p => p.Key == x)).ToList();

                    var cropKey = applicableProducts.First().SeedCropKey;
                    var targetCrop = GetDeereCrop(cropKey);
                    if (targetCrop != null)
                    {
                        var crop = Export.ResourceCatalog.Crops.FirstOrDefault(c => c.Key == cropKey);

                        CreateVarieties(crop, targetCrop, applicableProducts, true);
                    }
                }
                else
                {
                    // Without a suppressed crop to retry, each missing key is reported as an
                    // error, but the layer is still built.
                    foreach (Guid productKey in productKeysNotFoundInExportedProducts)
                    {
                        diagnostics.Add(_logger, mpnDiagnosticType.Error, "Deere: Variety '" + productKey.ToString() + "' was not found in the exported product list.", varietyLayer.Field?.Name ?? string.Empty);
                    }
                }
            }

            //Create Variety Indexes
            uint indexOfVariety = 1;
            // Indices start at 1 and follow the order in which keys first appear. Products that
            // were never found still receive an index.
            Dictionary<Guid, byte> varietyIndices = new Dictionary<Guid, byte>();
            foreach (var attribute in varietyLayer.SourceFeatureSet)
            {
                Guid guid;
                if (Guid.TryParse(attribute["Variety"].ToString(), out guid))
                {
                    if (!varietyIndices.ContainsKey(guid))
                    {
                        varietyIndices.Add(guid, (byte)indexOfVariety);
                        indexOfVariety++;
                    }
                }
            }

            // Search the Field in the ResourceCatalog as control can get passed from a Field
            Field Field = varietyLayer.Field;
            // The field is taken from the layer, or from the catalog by key when the layer has
            // none.
            if (Field == null)
            {
                Field = Export.ResourceCatalog.GetFieldByKey(varietyLayer.FieldKey);
            }

            if (Field == null)
            {
                diagnostics.Add(_logger, mpnDiagnosticType.Error, "Invalid Field Key", "Export Deere Variety Locator");
                return;
            }

            //Get the Surface data for this variety
            double desiredCellSizeInMeters = varietyLayer.DesiredCellSizeInMeters > 0 ? varietyLayer.DesiredCellSizeInMeters : 9.144;
            // The cell size falls back to 9.144 m when the layer's value is not positive.
            mpnGISCartesianSurfaceFeatureSet surface = new mpnGISCartesianSurfaceFeatureSet(Field.BoundaryGeometry, desiredCellSizeInMeters);

            // Only the Variety attribute is selected during the merge, and the previous selection
            // is restored afterwards.
            varietyLayer.SourceFeatureSet.Attributes.PushAndClearSelected();
            varietyLayer.SourceFeatureSet.Attributes["Variety"].Selected = true;
            new mpnGISSpatialMerger(surface.Constraint).Merge(surface, varietyLayer.SourceFeatureSet);
            varietyLayer.SourceFeatureSet.Attributes.PopSelected();

            // A surface with no cells writes nothing and adds no diagnostic.
            if (surface.Count > 0)
            {
                // We have cells in our boundary
                varietyLayer.Output = new VarietyLocatorOutput(surface, OutputPath);
                IFieldExportStream deereExportStream = GetDeereFieldRxCatalog(Field.Key, diagnostics);

                IMBR deereExtent = Factory.CreateMBR(surface.Extent.MaxY, surface.Extent.MinY, surface.Extent.MaxX, surface.Extent.MinX);
                // The variety data is built from the same key-to-index map that
                // GetDeereVarietyRaster writes into the cells.
                IVarietyData deereVarietyData = Factory.CreateVarietyData(varietyIndices);
                if (deereVarietyData != null)
                {
                    deereVarietyData.DataPlaneID = "VarietyLocatorLookup";
                    var deereVarietyRaster = GetDeereVarietyRaster(deereVarietyData, surface, varietyIndices);

                    if (deereVarietyRaster != null)
                    {
                        var deereVarietyLocatorLayer = Factory.CreateVarietyLocatorLayer(deereExtent, deereVarietyData);
                        deereVarietyLocatorLayer.FileName = "VarietyLocator";
                        deereVarietyLocatorLayer.GeometryType = GeometryType.Raster;
                        deereVarietyLocatorLayer.RasterLayer = deereVarietyRaster;
                        deereVarietyLocatorLayer.LastModified = System.DateTime.Now;

                        // A stream holds one variety locator layer. Assigning it replaces any
                        // earlier one for the field before the export.
                        deereExportStream.VarietyLocatorLayer = deereVarietyLocatorLayer;
                        deereExportStream.Export();
                        return;
                    }
                }
                else
                {
                    diagnostics.Add(mpnDiagnosticType.Warning, "GS3: Variety Locator failed to export due to no matching products", varietyLayer.Field?.Name ?? string.Empty);
                }


            }
        }

        /// <summary>
        /// Writes each cell's variety index from varietyIndices. Missing or Skip cells, empty
        /// values, unparsable values and keys without an index all get 255.
        /// </summary>
        private static DefRasterGridLayer GetDeereVarietyRaster(IVarietyData deereVarietyData, mpnGISSurfaceFeatureSet surface, Dictionary<Guid, byte> varietyIndices)
        {
            DefRasterGridLayer deereRasterLayer = GetDeereRaster(surface);
            var spatialValue = deereRasterLayer.AddSpatialValueInt32();
            deereVarietyData.SpatialValue = spatialValue;

            for (int yIndex = 0; yIndex < surface.NumYCells; yIndex++)
            {
                for (int xIndex = 0; xIndex < surface.NumXCells; xIndex++)
                {
                    // SetCurrentCell must come before each value assignment, as in
                    // GetDeereRxRaster.
                    deereRasterLayer.SetCurrentCell(xIndex, yIndex);
                    var cell = surface[xIndex, yIndex];

                    if (cell == null || cell.CellType == mpnSurfaceCellType.Skip)
                        spatialValue.Value = 255;
                    else if (cell["Variety"] == null)
                        spatialValue.Value = 255;
                    else
                    {
                        Guid guid;
                        if (Guid.TryParse(cell["Variety"].ToString(), out guid))
                        {
                            if (varietyIndices.ContainsKey(guid))
                            {
                                spatialValue.Value = varietyIndices[guid];
                            }
                            else
                            {
                                spatialValue.Value = 255;
                            }
                        }
                        else
                        {
                            spatialValue.Value = 255;
                        }
                    }
                }
            }

            return deereRasterLayer;
        }


        // Standard Types
        private void CreateStandardTypes()
        {
            // Seeds the card with the types and entries that later lookups depend on: the
            // out-of-box implement, machine, tillage and chemical types, the "Fertilizer" and
            // "Manure" fertilizer types, two flags, and the Unknown Brand.
            Card.Setup.ImplementTypes = Factory.CreateOutOfBoxImplementTypes();
            Card.Setup.MachineTypes = Factory.CreateOutOfBoxMachineTypes();

            IUserDefinedType tillageType = Factory.CreateOutOfBoxTillageType(true);
            Card.Setup.UserDefinedTypes.Add(tillageType);

            IUserDefinedType tillagePractice = Factory.CreateOutOfBoxTillagePractice(true);
            Card.Setup.UserDefinedTypes.Add(tillagePractice);

            foreach (IProductType item in Factory.CreateOutOfBoxChemicalTypes())
                Card.Setup.ChemicalTypes.Add(item);

            // Fixed keys mean every card written by this class carries these entries under the
            // same IDs.
            IProductType fertilizerType = Factory.CreateFertilizerType(new System.Guid("AD984F05-0DD5-4BC5-BCB7-714E71B29584"), "Fertilizer");
            fertilizerType.LastModified = System.DateTime.Now;
            Card.Setup.FertilizerTypes.Add(fertilizerType);

            IProductType amendmentType = Factory.CreateFertilizerType(new System.Guid("16A5C8D6-0097-498B-8F22-E5ECE3536616"), "Manure");
            amendmentType.LastModified = System.DateTime.Now;
            Card.Setup.FertilizerTypes.Add(amendmentType);

            //this is somewhat of a greenstar bug.  boundaries don't require weeds to be included but greenstar does
            IFlag flag = Factory.CreateFlag(new System.Guid("{FA75B9A8-7B68-426A-A217-608BE2C6BF51}"), "Rocks");
            flag.LastModified = System.DateTime.Now;
            flag.Active = true;
            Card.Setup.Flags.Add(flag);

            flag = Factory.CreateFlag(new System.Guid("{8A91CD5B-5B33-438D-ABF0-2798DC318771}"), "Weeds");
            flag.LastModified = System.DateTime.Now;
            flag.Active = true;
            Card.Setup.Flags.Add(flag);

            // GetProductManufacturer finds this brand by _unknownBrandKey when a product has no
            // ManufacturerKey.
            Card.Setup.Brands.Add(Factory.CreateBrand(_unknownBrandKey, "Unknown Brand"));
        }

        #endregion  Internal Methods



        /// <summary>
        /// Trims the name, cuts it with Left(20) and trims again, so no trailing space survives the
        /// cut. A non-null factory then makes the result unique within its kind; with null,
        /// duplicates are allowed. A null name throws.
        /// </summary>
        internal static string GetSafeName(string name, mpnUniqueNameFactory uniqueFactory)
        {
            var safeName = name.Trim().Left(20).Trim();
            if (uniqueFactory != null) safeName = uniqueFactory.GetUniqueName(safeName);
            return safeName;

        }
    }
}
