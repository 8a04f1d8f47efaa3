/*
 * Turns one ADAPT logged-data record into card data. At construction it reads the catalog for
 * date, season, person, machine, products, crop, grower, farm, field and crop zone, and stores
 * them both in fields and in the Properties bag. ReadDetails later walks each kept operation's
 * spatial records into FCD sites of a card region keyed by the logged data's reference id. Each
 * site gets engagement, width, distance, heading and unit-converted sensor values, and per-index
 * statistics are weighted by swept area. Afterwards it writes weighted averages into sensor
 * values, drops empty sensor and container uses and deletes sparse regions; virtual Patch and
 * ReadDataValue hooks let subclasses change records, crop names, identifiers and values.
 */
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using AgGateway.ADAPT.ApplicationDataModel.Products;
using System;
using System.Collections.Generic;
using System.Linq;
using AgGateway.ADAPT.ApplicationDataModel.Common;
using AgGateway.ADAPT.ApplicationDataModel.Equipment;
using TorraNor.Geometry;
using AgGateway.ADAPT.ApplicationDataModel.Representations;
using AgGateway.ADAPT.ApplicationDataModel.Shapes;
using System.Reflection;
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Enumerations;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.UOM;
using System.Text;
using TorraNor.GIS;
using TorraNor.FieldOps.FCD;
using TorraNor.Utilities.UI;

namespace TorraNor.LandeFen.CardManager
{
    /// <summary>One logged data of an ADAPT model: a card file whose details read into an op region per operation.</summary>
    public class ADAPTCardFile : mpnCardFile
    {
        protected static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly bool _identifyMachine;

        /// <summary>
        /// Uses a new default resource factory and goes through the next constructor, so the base
        /// folder is both file and card location, with no reader and no machine identifiers.
        /// </summary>
        public ADAPTCardFile(string key, string baseFolder, LoggedData data, AgGateway.ADAPT.ApplicationDataModel.ADM.ApplicationDataModel model)
            : this(key, baseFolder, data, model, new ADAPTResourceFactory())
        {
        }

        /// <summary>The file of logged data at a path (a folder or a file).</summary>
        public ADAPTCardFile(string key, string fullPath, LoggedData data, AgGateway.ADAPT.ApplicationDataModel.ADM.ApplicationDataModel model, ADAPTResourceFactory resourceFactory)
            : this(key, fullPath, fullPath, data, model, resourceFactory, null, false)
        {
        }

        /// <summary>The file of logged data at a file location on a card.</summary>
        /// <param name="identifyMachine">Whether the machine gets the identifiers (make, model, serial number) of the equipment's
        /// device elements, each as <see cref="PatchMachineIdentifier"/> gives it.</param>
        public ADAPTCardFile(string key, string fileLocation, string cardLocation, LoggedData data, AgGateway.ADAPT.ApplicationDataModel.ADM.ApplicationDataModel model,
            ADAPTResourceFactory resourceFactory, ADAPTCardReader reader, bool identifyMachine)
            : base(key, reader)
        {
            // Model, LoggedData, ResourceFactory and PersonRoles must all be set before
            // SetFileProperties runs, since it reads each of them; a null factory is replaced by a
            // default one.
            Model = model;
            LoggedData = data;
            ResourceFactory = resourceFactory ?? new ADAPTResourceFactory();
            _identifyMachine = identifyMachine;
            PersonRoles = new List<AgGateway.ADAPT.ApplicationDataModel.Logistics.PersonRole>();

            // Data is Selected by Default.
            Selected = true;

            // FullPath and CardID are set before SetFileProperties too, which writes CardID into
            // Properties as its last step.
            FullPath = fileLocation;
            CardID = cardLocation;

            SetFileProperties();
        }

        /// <summary>
        /// Set from a data-transfer time scope during SetFileProperties; stays null when the logged
        /// data has none.
        /// </summary>
        public override DateTime? Date { get; set; }
        /// <summary>
        /// Roles whose ids the logged data lists and the catalog holds, in the logged data's order;
        /// ids the catalog lacks are skipped.
        /// </summary>
        protected List<AgGateway.ADAPT.ApplicationDataModel.Logistics.PersonRole> PersonRoles { get; set; }
        /// <summary>
        /// Person of the first resolved role; its combined name is passed to
        /// ResourceFactory.GetMachine for every operation.
        /// </summary>
        protected AgGateway.ADAPT.ApplicationDataModel.Logistics.Person Person { get; set; }
        protected internal LoggedData LoggedData { get; set; }
        /// <summary>
        /// Operations of the logged data whose type is not Unknown; the file's task and every
        /// region read in ReadDetails come from this list, not from LoggedData.OperationData
        /// directly.
        /// </summary>
        protected List<OperationData> OperationData { get; set; }
        protected AgGateway.ADAPT.ApplicationDataModel.ADM.ApplicationDataModel Model { get; set; }
        protected ADAPTResourceFactory ResourceFactory { get; set; }
        /// <summary>The equipment the data was logged with, from its equipment configurations.</summary>
        public ADAPTImplement Machine { get; set; }
        /// <summary>The name of the equipment the data was logged with.</summary>
        public string ImplementName { get { return Machine?.Name; } }
        /// <summary>The monitor that logged the data, as the reader tells it.</summary>
        public string MonitorBrand { get; set; }
        public string MonitorModel { get; set; }
        public string MonitorVersion { get; set; }
        /// <summary>The monitor's maker: its brand.</summary>
        public string Manufacturer { get { return MonitorBrand; } set { MonitorBrand = value; } }
        /// <summary>The monitor's model.</summary>
        public string Version { get { return MonitorModel; } set { MonitorModel = value; } }
        /// <summary>The name of the field the data was logged in.</summary>
        public string FieldName { get { return Properties[FieldPropertyName]; } }
        public AgGateway.ADAPT.ApplicationDataModel.Logistics.Grower Grower { get; set; }
        public AgGateway.ADAPT.ApplicationDataModel.Logistics.Farm Farm { get; set; }
        public AgGateway.ADAPT.ApplicationDataModel.Logistics.Field Field { get; set; }
        public AgGateway.ADAPT.ApplicationDataModel.Logistics.CropZone CropZone { get; set; }
        /// <summary>
        /// First unique id of the catalog field, kept only if it parses as a Guid; copied into each
        /// op region's FieldXRef.
        /// </summary>
        public Guid? SrcFieldKey { get; set; }
        /// <summary>
        /// First unique id of the catalog grower, kept only if it parses as a Guid.
        /// </summary>
        public Guid? SrcGrowerKey { get; set; }

        /// <summary>The crop of the data; its name is the file's <see cref="mpnCardFile.Crop"/>.</summary>
        public Crop AdaptCrop { get; set; }
        /// <summary>
        /// One type for the whole file, picked by GetBestOperationType from the kept operations;
        /// ApplyProduct when none are kept.
        /// </summary>
        public OperationTypeEnum OperationType { get; set; }

        /// <summary>Takes the card location as the card the file is on.</summary>
        internal void SetCardLocation(string cardLocation)
        {
            // Properties is updated as well, so its CardID entry matches the field.
            CardID = cardLocation;
            Properties.Set("CardID", CardID);
        }
        /// <summary>
        /// Fills the file's fields and Properties from the logged data and the catalog; each lookup
        /// matches catalog items by ReferenceId, and an id the catalog lacks leaves the field null
        /// and its Properties entry unset.
        /// </summary>
        private void SetFileProperties()
        {
            // Building Filters out flag for harvest, but Operation Data says that it is actually Planting.  This can confuse Query Manager
            // So filter it out here.
            OperationData = LoggedData.OperationData.Where(od => od.OperationType != OperationTypeEnum.Unknown).ToList();
            if (OperationData.Count > 0)
            {
                // Task is the enum member's name, so picking Planting gives the task "Planting".
                OperationType = GetBestOperationType();
                Task = Enum.GetName(typeof(AgGateway.ADAPT.ApplicationDataModel.Common.OperationTypeEnum), OperationType);
            }
            else
            {
                // With no kept operations the type falls back to ApplyProduct while Task reads
                // "Unknown".
                OperationType = OperationTypeEnum.ApplyProduct;
                Task = "Unknown";
            }
            // Time scopes are scanned in order: a data-transfer scope sets Date, and a season
            // scope's first timestamp gives Season as its year, e.g. a season stamp in 2021 gives
            // "2021".
            foreach (TimeScope t in LoggedData.TimeScopes)
            {
                if (t.DateContext == DateContextEnum.DataTransfer)
                {
                    Date = t.TimeStamp1;
                }
                else if (t.DateContext == DateContextEnum.Season)
                {
                    if (t.TimeStamp1.HasValue)
                    {
                        Season = t.TimeStamp1.Value.Year.ToString();
                    }
                }
                // Stops at the first scope after which both are known; until then a later scope of
                // the same context overwrites an earlier one.
                if (Date.HasValue && Season.IsNotNullOrEmpty())
                {
                    break;
                }
            }
            if (Date.HasValue)
            {
                Properties.Set("Date", Date.Value.ToShortDateString());
            }
            // Season is written even when null or empty, unlike Date.
            Properties.Set("Season", Season);

            if (LoggedData.PersonRoleIds != null && LoggedData.PersonRoleIds.Count > 0)
            {
                foreach (int id in LoggedData.PersonRoleIds)
                {
                    var prevRole = Model.Catalog.PersonRoles.FirstOrDefault(g => g.Id.ReferenceId == id);
                    if (prevRole != null)
                    {
                        PersonRoles.Add(prevRole);
                    }
                }
            }
            if (PersonRoles.Count > 0)
            {
                // Only the first role's person is kept, even when several roles resolve.
                Person = Model.Catalog.Persons.FirstOrDefault(p => p.Id.ReferenceId == PersonRoles[0].PersonId);
            }

            // The implement is built from the equipment configuration group and the catalog; its
            // Name fills the Machine property.
            Machine = new ADAPTImplement(LoggedData.EquipmentConfigurationGroup, Model.Catalog);
            Properties.Set("Machine", Machine.Name);

            // Products of every kept operation are gathered onto the machine, each added once
            // through Contains, in the order the factory returns them.
            foreach(OperationData opData in OperationData)
            {
                IEnumerable<AgGateway.ADAPT.ApplicationDataModel.Products.Product> products = ResourceFactory.GetAdaptProducts(Model.Catalog, opData);
                if (products != null)
                {
                    foreach (AgGateway.ADAPT.ApplicationDataModel.Products.Product product in products)
                    {
                        if (!Machine.Products.Contains(product))
                        {
                            Machine.Products.Add(product);
                        }
                    }
                }
            }
            // The crop comes from the first crop-variety product, or, when there is none, from the
            // first harvested-commodity product; e.g. products [variety of crop 5, commodity of
            // crop 7] give crop id 5. A crop id the catalog lacks leaves AdaptCrop null and the
            // Crop entry unset.
            if (Machine.Products.OfType<CropVarietyProduct>().Any() || Machine.Products.OfType<HarvestedCommodityProduct>().Any())
            {
                int cropId = Machine.Products.OfType<CropVarietyProduct>().Select(p => p.CropId).Concat(Machine.Products.OfType<HarvestedCommodityProduct>().Select(p => p.CropId)).First();
                AdaptCrop = Model.Catalog.Crops.FirstOrDefault(g => g.Id.ReferenceId == cropId);
                if (AdaptCrop != null)
                {
                    Properties.Set("Crop", AdaptCrop.Name);
                }
            }
            if (LoggedData.GrowerId.HasValue)
            {
                Grower = Model.Catalog.Growers.FirstOrDefault(g => g.Id.ReferenceId == LoggedData.GrowerId.Value);
                if (Grower != null)
                {
                    Properties.Set("Grower", Grower.Name);
                    Guid id;
                    // Only the first unique id is tried; a non-Guid id leaves SrcGrowerKey null
                    // while the Grower name is still set.
                    if (Grower.Id.UniqueIds.Count > 0 && Guid.TryParse(Grower.Id.UniqueIds[0].Id, out id))
                    {
                        SrcGrowerKey = id;
                    }
                }
            }
            int? farmID = null;
            if (LoggedData.FarmId.HasValue)
            {
                farmID = LoggedData.FarmId.Value;
                Farm = Model.Catalog.Farms.FirstOrDefault(g => g.Id.ReferenceId == farmID.Value);
                if (Farm != null)
                {
                    // Farm, field and crop zone entries take the catalog item's Description, while
                    // the grower entry takes its Name.
                    Properties.Set("Farm", Farm.Description);
                }
            }
            int? fieldID = null;
            if (LoggedData.FieldId.HasValue)
            {
                fieldID = LoggedData.FieldId.Value;
                Field = Model.Catalog.Fields.FirstOrDefault(g => g.Id.ReferenceId == fieldID.Value);
                if (Field != null)
                {
                    Properties.Set("Field", Field.Description);
                    Guid id;
                    if (Field.Id.UniqueIds.Count > 0 && Guid.TryParse(Field.Id.UniqueIds[0].Id, out id))
                    {
                        SrcFieldKey = id;
                    }
                }
            }
            int? cropZoneID = null;
            if (LoggedData.CropZoneId.HasValue)
            {
                cropZoneID = LoggedData.CropZoneId.Value;
                CropZone = Model.Catalog.CropZones.FirstOrDefault(g => g.Id.ReferenceId == cropZoneID.Value);
                if (CropZone != null)
                {
                    Properties.Set("CropZone", CropZone.Description);
                }
            }
            // CardID is written at the end, so Properties carries it even when every lookup above
            // found nothing.
            Properties.Set("CardID", CardID);
        }
        /// <summary>
        /// Reads every kept operation into a card region of fieldOp and returns cb.Continue as it
        /// stood on entry. An out-of-memory error returns false; any other exception is logged, and
        /// the remaining operations and the cleanup below are skipped.
        /// </summary>
        internal bool ReadDetails(ImpnCallback cb, mpnFieldOpRow fieldOp)
        {
            bool Continue = cb.Continue;
            mpnFCDSites FCDSites = null;
            mpnCardRegions regions = new mpnCardRegions(fieldOp);
            // Harvest mode comes from the field op's harvester flag or its task category; it
            // relaxes the product-sensor check below and gives a crop even when no name is known.
            bool isHarvest = fieldOp.TaskType.HasFlag(mpnFieldOpTaskTypes.Harvester) || fieldOp.Task.Category == mpnTaskCategory.Harvest;

            try
            {
                // Get Session Notes
                StringBuilder sb = new StringBuilder();
                // Each note that has a value is appended as "Description: value"; the same text
                // goes into every op region's Notes.
                if (LoggedData.Notes != null)
                {
                    foreach (AgGateway.ADAPT.ApplicationDataModel.Notes.Note note in LoggedData.Notes)
                    {
                        if (note.Value != null && note.Value.Value != null)
                        {
                            sb.Append(note.Description);
                            sb.Append(": ");
                            sb.Append(note.Value.Value.Value);
                        }
                    }
                }
                string notes = sb.ToString();

                mpnCardMachine harvester = null;
                mpnCardProducts allProducts = new mpnCardProducts();
                // All operations share this key, so regions.GetRegion is asked for the same key
                // each time.
                string regionKey = LoggedData.Id.ReferenceId.ToString();
                foreach (OperationData opData in OperationData)
                {
                    // Grower, Farm and Field names are read back from Properties as
                    // SetFileProperties set them.
                    mpnCardField Field = CreateField(Properties["Grower"] as string, Properties["Farm"] as string, Properties["Field"] as string);
                    // Crop is at least "NA" before PatchCropName runs, so a subclass can tell when
                    // the crop is unknown.
                    if (Crop.IsNullOrEmpty())
                    {
                        Crop = "NA";
                    }
                    PatchCropName(opData);
                    // Without a catalog crop, one is found by name or made from the name; a
                    // harvest with no name gets "Unknown Crop".
                    if (AdaptCrop == null && Crop != "NA")
                    {
                        AdaptCrop = Model.Catalog.Crops.FirstOrDefault(c => c.Name == Crop) ?? new Crop() { Name = Crop };
                    }
                    if (AdaptCrop == null && isHarvest)
                    {
                        AdaptCrop = new Crop() { Name = "Unknown Crop" };
                    }

                    ADAPTImplement implement = ResourceFactory.GetADAPTImplement(Model, this, LoggedData, opData);
                    // Each call gets the previous operation's machine and the shared allProducts;
                    // allProducts is searched later by product reference id to set product use
                    // values.
                    harvester = ResourceFactory.GetMachine(Model, regionKey, implement, harvester, allProducts, opData, Person?.CombinedName, isHarvest);
                    if (_identifyMachine)
                    {
                        // Identifiers are rebuilt for each operation from that operation's
                        // implement and replace the previous ones.
                        harvester.IdentifierData = GetMachineIdentifiers(implement);
                    }

                    List<AgGateway.ADAPT.ApplicationDataModel.Products.Product> adaptProducts = new List<AgGateway.ADAPT.ApplicationDataModel.Products.Product>();
                    // A crop-variety product in the first container overrides the crop when the
                    // catalog holds its crop; the products of all containers, in container order,
                    // feed the crop, variety and product-use steps below.
                    if (harvester.Containers != null && harvester.Containers.Any())
                    {
                        AgGateway.ADAPT.ApplicationDataModel.Products.Product adaptProduct = harvester.Containers.First().Product.SrcObject as AgGateway.ADAPT.ApplicationDataModel.Products.Product;
                        if (adaptProduct != null)
                        {
                            if (adaptProduct is CropVarietyProduct)
                            {
                                AdaptCrop = Model.Catalog.Crops.FirstOrDefault(g => g.Id.ReferenceId == (adaptProduct as CropVarietyProduct).CropId) ?? AdaptCrop;
                            }
                        }

                        IEnumerable<mpnCardProduct> cardProducts = harvester.Containers.Select(c => c.Product);
                        if (cardProducts.Any())
                        {
                            adaptProducts.AddRange(cardProducts.Select(p => p.SrcObject as AgGateway.ADAPT.ApplicationDataModel.Products.Product));
                        }
                    }

                    mpnCardRegion region = regions.GetRegion(regionKey, 1, Task, Field);
                    mpnOpRegionRow opRegion = region.OpRegionRow; 
                    opRegion.Notes = notes;
                    opRegion.MonitorBrand = MonitorBrand;
                    opRegion.MonitorModel = MonitorModel;
                    opRegion.MonitorVersion = MonitorVersion;
                    // The source task name comes from the factory for this operation's type; when
                    // not null it also fills the Task property below.
                    opRegion.SrcTaskName = ResourceFactory.GetTaskName(LoggedData, opData.OperationType);
                    // Whether the region's sites already hold records decides below if this
                    // operation makes new sites or matches onto existing ones.
                    FCDSites = region.FCDSites;

                    // PopulateOpRegion resets Name and Acres and builds the machine use hierarchy;
                    // Acres is set again from totalArea after the records are read.
                    PopulateOpRegion(region, fieldOp, harvester);

                    region.AddTaskPropertyUse("SerialNumber", Machine != null ? Machine.SerialNumber : string.Empty);
                    region.AddTaskPropertyUse("Business", Properties["Grower"] as string);
                    region.AddTaskPropertyUse("Farm", Properties["Farm"] as string);
                    region.AddTaskPropertyUse("Field", Properties["Field"] as string);

                    // Last resort for the crop: the catalog crop of the first product, when that
                    // product is a variety.
                    if (AdaptCrop == null && adaptProducts.Any())
                    { 
                        if (adaptProducts.First().ProductType == ProductTypeEnum.Variety)
                        {
                            CropVarietyProduct variety = adaptProducts.First() as CropVarietyProduct;
                            AdaptCrop = Model.Catalog.Crops.FirstOrDefault(c => c.Id.ReferenceId == variety.CropId);
                        }
                    }

                    if (AdaptCrop != null)
                    {
                        opRegion.SrcCropName = AdaptCrop.Name;
                        Guid id;
                        // CropXRef is the first product's first unique id, set only when it parses
                        // as a Guid.
                        if (adaptProducts.Any() && adaptProducts.First() != null && adaptProducts.First().Id.UniqueIds.Count > 0
                            && Guid.TryParse(adaptProducts.First().Id.UniqueIds[0].Id, out id))
                        {
                            opRegion.CropXRef = id;
                        }
                        region.AddTaskPropertyUse("Commodity", AdaptCrop.Name);
                    }
                    // A variety product names both Variety and LoadVar; otherwise the load id,
                    // when there is one, fills Load and LoadVar.
                    if (adaptProducts.Any() && adaptProducts.First() is CropVarietyProduct)
                    {
                        region.AddTaskPropertyUse("Variety", adaptProducts.First().Description);
                        region.AddTaskPropertyUse("LoadVar", adaptProducts.First().Description, true);
                    }
                    else
                    {
                        if (opData.LoadId.HasValue)
                        {
                            region.AddTaskPropertyUse("Load", opData.LoadId.Value.ToString());
                            region.AddTaskPropertyUse("LoadVar", opData.LoadId.Value.ToString(), true);
                        }
                    }
                    
                    if (Task.IsNotNullOrEmpty())
                    {
                        region.AddTaskPropertyUse("Task", opRegion.SrcTaskName ?? Task);
                    }
                    if (Season.IsNotNullOrEmpty())
                    {
                        region.AddTaskPropertyUse("Season", Season.ToString());
                    }

                    // distance holds each record's time as seconds since UnixEpochDate, the value
                    // sites store as UTC; totalArea sums site width times site distance in square
                    // centimeters.
                    double distance = 0;
                    DateTime lastTimeStamp = DateTime.MinValue;
                    double totalArea = 0;
                    int iFCDSite = 0;
                    // When the region already holds sites, this operation is matched onto them by
                    // time instead of making new sites, and it adds no area.
                    bool useSpatial = (FCDSites.RecordCount != iFCDSite);
                    mpnFCDSites.FCDSite FCDSite = null;
                    // Maps an FCD index to the last width its statistic was weighted with, so
                    // records folded into a site weight the statistic the same way.
                    var widths = new Dictionary<int, double>();
                    // Collects the seconds between successive new sites; its average is passed to
                    // SetProductUseValues.
                    var statistic = new mpnStats();
                    IList<SpatialRecord> spatialRecords = PatchSpatialRecords(opData.GetSpatialRecords().ToList());
                    foreach (SpatialRecord sr in spatialRecords)
                    {
                        // Timestamps are taken as UTC; e.g. a record one minute after
                        // UnixEpochDate gives distance 60.
                        DateTime uTime = DateTime.SpecifyKind(sr.Timestamp, DateTimeKind.Utc);
                        TimeSpan ts = uTime.Subtract(UnixEpochDate);
                        distance = ts.TotalSeconds;

                        if (useSpatial)
                        {
                            // Matching: a record earlier than the current site is skipped; a later
                            // record moves on to the next site only when that site's time is
                            // exactly equal, otherwise the rest of this operation is dropped with
                            // a warning.
                            if (iFCDSite >= FCDSites.RecordCount)
                            {
                                break;
                            }
                            FCDSite = FCDSites[iFCDSite];
                            if (FCDSite.UTC > distance)
                            {
                                continue;
                            }
                            if (FCDSite.UTC < distance && iFCDSite + 1 < FCDSites.RecordCount)
                            {
                                FCDSite = FCDSites[iFCDSite + 1];
                                if (FCDSite.UTC != distance)
                                {
                                    string taskName = Enum.GetName(typeof(AgGateway.ADAPT.ApplicationDataModel.Common.OperationTypeEnum), opData.OperationType);
                                    var prodNames = opData.ProductIds.Select(pid => adaptProducts.First(ap => ap.Id.ReferenceId == pid).Description);
                                    _logger.Warn("Unable to reconcile timestamps in secondary spatial dataset in ADAPT data.   Omitting " + string.Join("-", prodNames) + " " + taskName + " dataset.");
                                    break;
                                }
                                iFCDSite++;
                            }
                        }
                        else
                        {
                            // On the first record lastTimeStamp is MinValue, so timeStampDiff is 0
                            // and the span runs to days, which forces a new site.
                            TimeSpan tsdiff = uTime.Subtract(lastTimeStamp);
                            double timeStampDiff = lastTimeStamp != DateTime.MinValue ? tsdiff.TotalSeconds : 0;

                            // A record in the same clock second as the current site's start, with
                            // a zero seconds part in its span, is folded into that site: e.g. a
                            // site begun at 10:00:00.2 takes a record at 10:00:00.7, adding the
                            // record's distance to the site.
                            if (tsdiff.Seconds < 1 && uTime.Second == lastTimeStamp.Second && tsdiff.Days == 0)
                            {
                                double? speedDistance = implement.GetDistance(sr, timeStampDiff);
                                // A folded record that the implement gives no distance for is
                                // skipped entirely.
                                if (!speedDistance.HasValue) { continue; }

                                FCDSite.Distance += speedDistance.Value;
                                foreach (int value in widths.Keys)
                                {
                                    // Each statistic takes the site's stored value at that index,
                                    // weighted by its last width times this record's distance.
                                    region.StatsCollection[value].Increment(Convert.ToDouble(FCDSite[value]), widths[value] * speedDistance.Value);
                                }
                                totalArea += FCDSite.Width * speedDistance.Value;
                                continue;
                            }
                            else
                            {
                                // Otherwise a new site starts at this record's time, and its local
                                // time widens the region's start and end times.
                                FCDSite = FCDSites.NewSite();
                                FCDSite.UTC = distance;

                                DateTime dt = uTime.ToLocalTime();
                                if (opRegion.SafeStartTime > dt)
                                {
                                    opRegion.StartTime = dt;
                                }
                                if (opRegion.SafeEndTime < dt)
                                {
                                    opRegion.EndTime = dt;
                                }
                                // Duration is the seconds since the previous new site, 1 for the
                                // first; e.g. sites at 10:00:00 and 10:00:02.5 give 2.5.
                                double duration = 1;
                                if (lastTimeStamp != DateTime.MinValue)
                                {
                                    TimeSpan tspan = uTime - lastTimeStamp;
                                    duration = tspan.TotalSeconds;
                                    statistic.Increment(duration);
                                }
                                lastTimeStamp = uTime;
                                FCDSite.Duration = duration;

                                if (sr.Geometry is Point)
                                {
                                    Point pPtM = sr.Geometry as Point;
                                    FCDSite.Latitude = pPtM.Y;
                                    FCDSite.Longitude = pPtM.X;
                                    // Z is scaled by 100 and a missing Z gives elevation 0; any
                                    // other geometry throws, which ends ReadDetails through its
                                    // catch.
                                    FCDSite.Elevation = pPtM.Z.HasValue ? pPtM.Z.Value * 100 : 0;
                                }
                                else
                                {
                                    throw new NotSupportedException("ADAPT data in non-point geometries is not supported.");
                                }

                                // Distance and heading come from the implement's reading of the
                                // record, or, when it has none, from the position of the region's
                                // previous site.
                                double? speedDistance = implement.GetDistance(sr, duration);
                                if (!speedDistance.HasValue)
                                {
                                    // No Source Data
                                    speedDistance = region.GetDistanceFromPreviousSite(FCDSite.Latitude, FCDSite.Longitude);
                                }
                                FCDSite.Distance = speedDistance.Value;

                                double? heading = implement.GetHeading(sr);
                                if (!heading.HasValue)
                                {
                                    // No Source Data
                                    heading = region.GetHeadingFromPreviousSite();
                                }
                                FCDSite.Heading = heading.Value;
                            }
                        }

                        // Width and widths are rebuilt for every record that reaches here, matched
                        // or new.
                        double width = 0;
                        widths = new Dictionary<int, double>();
                        foreach (mpnComponentUseRow componentUse in opRegion.ComponentUses)
                        {
                            // A component use without its own section adds up the engaged widths
                            // of its child sections, each scaled by 100.
                            ADAPTSection section = componentUse.CardComponent().SrcObject as ADAPTSection;
                            if (section == null)
                            {
                                IEnumerable<mpnComponentUseRow> sections = componentUse.GetChildComponentUses();
                                foreach (mpnComponentUseRow subcomponent in sections)
                                {
                                    ADAPTSection subsection = (ADAPTSection)subcomponent.CardComponent().SrcObject;
                                    width += implement.GetEngagedWidth(subsection, sr, FCDSite.Distance, FCDSite.Duration) * 100;
                                }
                                continue;
                            }
                            // Engagement is recorded on the site per component use; only engaged
                            // uses set width and read sensor values.
                            var engaged = implement.GetIsEngaged(section, sr);
                            region.SetComponentUseEngaged(componentUse, FCDSite, engaged);
                            if (engaged)
                            {
                                // A top-level engaged section sets the width outright: from the
                                // implement's record-wide engaged width when the section has
                                // engaged data, else from the section itself.
                                if (componentUse.Parent == null)
                                {
                                    width = (section.EngagedData != null ? implement.GetEngagedWidth(sr) : implement.GetEngagedWidth(section, sr, FCDSite.Distance, FCDSite.Duration)) * 100;
                                }
                                // acreWidth is this component's own width scaled by 100; it
                                // weights every statistic of its sensor values by swept area, e.g.
                                // width 300 and site distance 50 give weight 15000.
                                double acreWidth = componentUse.Width * 100;
                                foreach (mpnSensorUseRow sensorUse in componentUse.GetSensorUses())
                                {
                                    // Outside harvest, product sensors are read only where the
                                    // record applies the sensor use's defined product.
                                    if (!isHarvest && sensorUse.IsProductSensor && !ADAPTSection.IsApplyingDefinedProduct(sr, sensorUse)) { continue; }
                                    foreach (mpnSensorValueRow sensorValue in sensorUse.SensorValues)
                                    {
                                        (double? dataValue, string unitCode) = ReadDataValue(sr, sensorValue, acreWidth, FCDSite.Distance, FCDSite.Duration, LoggedData.CalibrationFactors);
                                        if (dataValue.HasValue)
                                        {
                                            double meterValue = dataValue.Value;
                                            // The value is converted from its logged unit to the
                                            // card sensor's unit before it is stored, so the site
                                            // and the statistics share one unit.
                                            mpnUnits srcMeterUnits = mpnUOM.GetUnit(unitCode);
                                            mpnUnits sensorUnits = sensorUse.CardSensor().Unit;
                                            if (srcMeterUnits != sensorUnits)
                                            {
                                                // Convert Source to Options
                                                meterValue = mpnUOMConverter.ConvertUnits(meterValue, srcMeterUnits, sensorUnits);
                                            }
                                            // The site keeps the value at the sensor value's FCD
                                            // index, and the last width for that index is
                                            // remembered for folded records.
                                            FCDSite[sensorValue.FCDIndex] = meterValue;
                                            region.StatsCollection[sensorValue.FCDIndex].Increment(meterValue, acreWidth * FCDSite.Distance);
                                            if (!widths.ContainsKey(sensorValue.FCDIndex))
                                            {
                                                widths.Add(sensorValue.FCDIndex, acreWidth);
                                            }
                                            else
                                            {
                                                widths[sensorValue.FCDIndex] = acreWidth;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // Width only grows, so a site matched by a later operation keeps the
                        // larger width.
                        FCDSite.Width = Math.Max(width, FCDSite.Width);

                        // Area is added only for new sites, so a matched operation does not count
                        // it twice.
                        if (!useSpatial)
                        {
                            totalArea += FCDSite.Width * FCDSite.Distance;
                        }
                        // A site is engaged when any width was found; mappable state and pass
                        // follow from that, and the region then keeps it as its last site.
                        FCDSite.Engaged = FCDSite.Width > 0;
                        FCDSite.Mappable = region.DetermineMappableState(FCDSite);
                        SetPass(FCDSite, FCDSite.Engaged, region);
                        region.SetLastProperties(FCDSite);
                        iFCDSite++;
                    }
                    opRegion.MergeSignature = mpnCardRegion.GetMergeSignature(opRegion, Field, this.Task, "");
                    // Square centimeters become acres; e.g. 40,468,564 cm² give about one acre.
                    opRegion.Acres = mpnUOMConverter.ConvertUnits(totalArea, mpnUnits.SquareCentimeters, mpnUnits.Acres);

                    // When no site set a start time, DateCreated is DateTimeOffset.MinValue.
                    opRegion.DateCreated = opRegion.StartTime ?? DateTimeOffset.MinValue;

                    // Each product's use values come from the allProducts entry coded by its
                    // reference id, using the average seconds between sites.
                    foreach (AgGateway.ADAPT.ApplicationDataModel.Products.Product product in adaptProducts)
                    {
                        mpnCardProduct harvesterProduct = allProducts.FindByCode(product.Id.ReferenceId.ToString());
                        region.SetProductUseValues(harvesterProduct, harvester.AreAllSectionsInline, isHarvest, mpnUnits.MetersSquared, statistic.Average);
                    }

                    region.PerformStatisticalFiltering();
                }
                // After all operations, each sensor value takes its index's weighted average, or 0
                // when that is NaN; e.g. values 10 and 20 with weights 100 and 300 give 17.5.
                foreach(mpnCardRegion region in regions)
                {
                    if (region.SensorValues != null)
                    {
                        HashSet<Guid> toRemove = new HashSet<Guid>();
                        foreach(int fCDIndex in region.SensorValues.Keys)
                        {
                            var stats = region.StatsCollection[fCDIndex];
                            var sensorRow = region.GetSensorValue(fCDIndex);
                            sensorRow.Value = !double.IsNaN(stats.WeightedAverage) ? stats.WeightedAverage : 0;
                            sensorRow.SrcValue = sensorRow.Value;
                            // A sensor use with zero weight and zero value is dropped with all its
                            // FCD indexes; removals are gathered first so the collections are not
                            // changed while being walked.
                            if (stats.Weight == 0 && sensorRow.Value == 0)
                            {
                                toRemove.Add(sensorRow.SensorUseKey);
                            }
                        }
                        foreach(Guid remove in toRemove)
                        {
                            foreach (int fCDIndex in region.OpRegionRow.SensorUses[remove].SensorValues.Select(v => v.FCDIndex))
                            {
                                region.SensorValues.Remove(fCDIndex);
                            }
                            region.OpRegionRow.SensorUses.Remove(remove);
                        }
                        HashSet<Guid> containerToRemove = new HashSet<Guid>();
                        // Container uses left with no sensor uses are dropped together with their
                        // product uses and container-product links.
                        foreach(mpnContainerUseRow containerUse in region.OpRegionRow.ContainerUses.Where(c => !c.GetSensorUses().Any()))
                        {
                            IEnumerable<mpnContainerProductUseRow> productUses = region.OpRegionRow.ContainerProductUses.Where(c => c.ContainerUseKey == containerUse.Key);
                            productUses.Select(c => c.ProductUseKey).ToList().ForEach(k => region.OpRegionRow.ProductUses.Remove(k));
                            productUses.ToList().ForEach(c => region.OpRegionRow.ContainerProductUses.Remove(c.Key));
                            containerToRemove.Add(containerUse.Key);
                        }
                        containerToRemove.ToList().ForEach(k => region.OpRegionRow.ContainerUses.Remove(k));
                    }
                }
                regions.DeleteSparseRegions();
            }
            catch (OutOfMemoryException oome)
            {
                _logger.Error("Error reading ADAPT data: " + oome.Message, oome);
                return false;
            }
            catch (Exception ex)
            {
                _logger.Error("Error reading ADAPT data: " + ex.Message, ex);
            }
            return Continue;
        }

        /// <summary>Mends the operation's spatial records where a monitor logs them wrongly (their times); as they are by default.</summary>
        protected virtual IList<SpatialRecord> PatchSpatialRecords(IList<SpatialRecord> spatialRecords)
        {
            // ReadDetails reads the records in the returned order, comparing each with the last
            // new site's time.
            return spatialRecords;
        }

        /// <summary>Mends the crop name (<see cref="mpnCardFile.Crop"/>, "NA" when unknown) from the operation's data; as it is by default.</summary>
        protected virtual void PatchCropName(OperationData operation)
        {
        }

        /// <summary>Mends an identifier of the machine made from a device element and its model; as it is by default.</summary>
        protected virtual mpnCardMachineIdentifier PatchMachineIdentifier(mpnCardMachineIdentifier identifier, DeviceElement det, DeviceModel dvc)
        {
            return identifier;
        }

        /// <summary>The identifiers of the implement's device elements: the machine's as a vehicle, the others' as implements.</summary>
        private List<mpnCardMachineIdentifier> GetMachineIdentifiers(ADAPTImplement implement)
        {
            // DeviceElements, DeviceElementConfigurations and DeviceModels are read at the same
            // index, so the three lists must stay aligned; a null element is skipped.
            var identifiers = new List<mpnCardMachineIdentifier>();
            for (int i = 0; i < implement.DeviceElements.Count; i++)
            {
                DeviceElement det = implement.DeviceElements[i];
                if (det != null)
                {
                    var type = implement.DeviceElementConfigurations[i] is MachineConfiguration
                        ? mpnCardMachineIdentifier.mpnCardMachineIdentifierType.Vehicle
                        : mpnCardMachineIdentifier.mpnCardMachineIdentifierType.Implement;
                    identifiers.Add(PatchMachineIdentifier(ADAPTResourceFactory.GetIdentifier(det, Model, type), det, implement.DeviceModels[i]));
                }
            }
            return identifiers;
        }

        /// <summary>What the record logged for the sensor value: the working data, its value, and the derived data reckoned from it.</summary>
        protected (WorkingData WorkingData, NumericRepresentationValue Value, ADAPTDerivedData DerivedData) ReadADAPTValue(mpnSensorValueRow sensorValue, SpatialRecord record)
        {
            // The card sensor value's source is either derived data, read through its own source
            // working data, or working data read directly; any other source gives null working
            // data.
            object source = sensorValue.CardSensorValue()?.SrcSensor;
            if (source is ADAPTDerivedData derivedData)
            {
                return (derivedData.Source, record.GetMeterValue(derivedData.Source) as NumericRepresentationValue, derivedData);
            }
            WorkingData workingData = source as WorkingData;
            return (workingData, record.GetMeterValue(workingData) as NumericRepresentationValue, null);
        }

        /// <summary>The sensor value's value at the record and the code of its unit; null where nothing was logged.</summary>
        /// <param name="widthCM">Centimeters of the component's width.</param>
        /// <param name="rawDistanceCM">Centimeters traveled to the record.</param>
        /// <param name="rawDuration">Seconds of the record.</param>
        protected virtual (double? Value, string UnitCode) ReadDataValue(SpatialRecord record, mpnSensorValueRow sensorValue,
            double widthCM, double rawDistanceCM, double rawDuration, List<CalibrationFactor> calibrationFactors)
        {
            (WorkingData workingData, NumericRepresentationValue value, ADAPTDerivedData derivedData) = ReadADAPTValue(sensorValue, record);
            // Derived data reckons its value from the record, width, distance and duration; its
            // unit code is the unit enum's number written as text.
            if (derivedData != null)
            {
                return (derivedData.GetValue(record, widthCM, rawDistanceCM, rawDuration), ((int)derivedData.Unit).ToString());
            }
            if (value == null)
            {
                return (null, null);
            }
            return (value.Value.Value, value.Value.UnitOfMeasure.Code);
        }

        private void PopulateOpRegion(mpnCardRegion region, mpnFieldOpRow fieldOp, mpnCardMachine machine)
        {
            // Name is cleared and SrcName copied from it, so both are empty; DatePosted is the
            // local time of the read.
            var opRegion = region.OpRegionRow;
            opRegion.Name = string.Empty;
            opRegion.Acres = 0;
            opRegion.SrcName = region.OpRegionRow.Name;
            opRegion.DatePosted = DateTime.Now;
            int crop = 0;
            // A numeric season becomes the crop year; e.g. "2021" gives 2021, while an empty
            // season leaves it unset.
            if (int.TryParse(Season, out crop))
            {
                opRegion.SrcCropYear = crop;
            }
            if (SrcFieldKey.HasValue)
            {
                opRegion.FieldXRef = SrcFieldKey;
            }

            region.PopulateMachineUseHierarchy(machine);
        }
        
        /// <summary>
        /// Harvesting wins if any operation harvests, then Planting if any plants, else the first
        /// type other than ApplyProduct, else ApplyProduct; e.g. [ApplyProduct, X, Y] gives X, and
        /// [X, Planting] gives Planting.
        /// </summary>
        private OperationTypeEnum GetBestOperationType()
        {
            bool hadPlanting = false;
            OperationTypeEnum bestOperationType = OperationTypeEnum.ApplyProduct;

            foreach (OperationData opData in OperationData)
            {
                // Returns at once on harvest, so later operations are not looked at.
                if (opData.OperationType == OperationTypeEnum.Harvesting)
                {
                    return OperationTypeEnum.Harvesting;
                }
                else if (opData.OperationType == OperationTypeEnum.Planting)
                {
                    hadPlanting = true;
                }
                else if (bestOperationType == OperationTypeEnum.ApplyProduct)
                {
                    bestOperationType = opData.OperationType;
                }
            }

            if (hadPlanting)
            {
                return OperationTypeEnum.Planting;
            }
            return bestOperationType;
        }
    }
}
