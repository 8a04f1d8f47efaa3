using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using AgGateway.ADAPT.ApplicationDataModel.Products;
using JohnDeere.EIC.SpatialTools;
using System;
using System.Collections.Generic;
using System.Linq;
using AgGateway.ADAPT.ApplicationDataModel.Common;
using TorraNor.Geometry;
using TorraNor.Geometry.Factories;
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
using TorraNor.Zip;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    public class ADAPTFile : mpnCardFile
    {
        protected static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public ADAPTFile(string key, string baseFolder, LoggedData data, AgGateway.ADAPT.ApplicationDataModel.ADM.ApplicationDataModel model) : base(key)
        {
            Model = model;
            LoggedData = data;
            PersonRoles = new List<AgGateway.ADAPT.ApplicationDataModel.Logistics.PersonRole>();

            // Data is Selected by Default.
            Selected = true;

            FullPath = baseFolder;
            CardID = baseFolder;

            SetFileProperties();
        }

        public DateTime? Date { get; set; }
        protected List<AgGateway.ADAPT.ApplicationDataModel.Logistics.PersonRole> PersonRoles { get; set; }
        protected AgGateway.ADAPT.ApplicationDataModel.Logistics.Person Person { get; set; }
        protected LoggedData LoggedData { get; set; }
        protected List<OperationData> OperationData { get; set; }
        protected AgGateway.ADAPT.ApplicationDataModel.ADM.ApplicationDataModel Model { get; set; }
        public ADAPTMachineData Machine { get; set; }
        public AgGateway.ADAPT.ApplicationDataModel.Logistics.Grower Grower { get; set; }
        public AgGateway.ADAPT.ApplicationDataModel.Logistics.Farm Farm { get; set; }
        public AgGateway.ADAPT.ApplicationDataModel.Logistics.Field Field { get; set; }
        public AgGateway.ADAPT.ApplicationDataModel.Logistics.CropZone CropZone { get; set; }
        public Guid? SrcFieldKey { get; set; }
        public Guid? SrcGrowerKey { get; set; }

        public Crop Crop { get; set; }
        public OperationTypeEnum OperationType { get; set; }
        private void SetFileProperties()
        {
            // Building Filters out flag for harvest, but Operation Data says that it is actually Planting.  This can confuse Query Manager
            // So filter it out here.
            OperationData = LoggedData.OperationData.Where(od => od.OperationType != OperationTypeEnum.Unknown).ToList();
            if (OperationData.Count > 0)
            {
                OperationType = GetBestOperationType();
                Task = Enum.GetName(typeof(AgGateway.ADAPT.ApplicationDataModel.Common.OperationTypeEnum), OperationType);
            }
            else
            {
                OperationType = OperationTypeEnum.ApplyProduct;
                Task = "Unknown";
            }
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
                if (Date.HasValue && Season.IsNotNullOrEmpty())
                {
                    break;
                }
            }
            if (Date.HasValue)
            {
                Properties.Set("Date", Date.Value.ToShortDateString());
            }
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
                Person = Model.Catalog.Persons.FirstOrDefault(p => p.Id.ReferenceId == PersonRoles[0].PersonId);
            }

            Machine = new ADAPTMachineData(LoggedData.EquipmentConfigurationGroup, Model.Catalog);
            Properties.Set("Machine", Machine.Name);

            foreach(OperationData opData in OperationData)
            {
                IEnumerable<AgGateway.ADAPT.ApplicationDataModel.Products.Product> products = ADAPTResourceFactory.GetAdaptProducts(Model.Catalog, opData);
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
            if (Machine.Products.OfType<CropVarietyProduct>().Any())
            {
                CropVarietyProduct cropVariety = Machine.Products.OfType<CropVarietyProduct>().First();
                Crop = Model.Catalog.Crops.FirstOrDefault(g => g.Id.ReferenceId == cropVariety.CropId);
                if (Crop != null)
                {
                    Properties.Set("Crop", Crop.Name);
                }
            }
            if (LoggedData.GrowerId.HasValue)
            {
                Grower = Model.Catalog.Growers.FirstOrDefault(g => g.Id.ReferenceId == LoggedData.GrowerId.Value);
                if (Grower != null)
                {
                    Properties.Set("Grower", Grower.Name);
                    Guid id;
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
            Properties.Set("CardID", CardID);
        }
        internal bool ReadDetails(ImpnCallback cb, mpnFieldOpRow fieldOp)
        {
            bool Continue = cb.Continue;
            mpnFCDSites FCDSites = null;
            mpnCardRegions regions = new mpnCardRegions(fieldOp);
            bool isHarvest = fieldOp.TaskType.HasFlag(mpnFieldOpTaskTypes.Harvester);

            try
            {
                // Get Session Notes
                StringBuilder sb = new StringBuilder();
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
                foreach (OperationData opData in OperationData)
                {
                    mpnCardField Field = CreateField(Properties["Grower"] as string, Properties["Farm"] as string, Properties["Field"] as string);
                    if (Crop == null && isHarvest)
                    {
                        Crop = new Crop() { Name = "Unknown Crop" };
                    }
                    if (isHarvest)
                    {
                        harvester = ADAPTResourceFactory.GetHarvester(Model, Machine, harvester, allProducts, opData, Person);
                    }
                    else
                    {
                        harvester = ADAPTResourceFactory.GetApplicationMachine(Model, Machine, harvester, allProducts, opData, Person);
                    }
                    
                    List<AgGateway.ADAPT.ApplicationDataModel.Products.Product> adaptProducts = new List<AgGateway.ADAPT.ApplicationDataModel.Products.Product>();
                    if (harvester.Containers != null && harvester.Containers.Any())
                    {
                        AgGateway.ADAPT.ApplicationDataModel.Products.Product adaptProduct = harvester.Containers.First().Product.SrcObject as AgGateway.ADAPT.ApplicationDataModel.Products.Product;
                        if (adaptProduct != null)
                        {
                            if (adaptProduct is CropVarietyProduct)
                            {
                                Crop = Model.Catalog.Crops.FirstOrDefault(g => g.Id.ReferenceId == (adaptProduct as CropVarietyProduct).CropId);
                            }
                        }

                        IEnumerable<mpnCardProduct> cardProducts = harvester.Containers.Select(c => c.Product);
                        if (cardProducts.Any())
                        {
                            adaptProducts.AddRange(cardProducts.Select(p => p.SrcObject as AgGateway.ADAPT.ApplicationDataModel.Products.Product));
                        }
                    }

                    mpnCardRegion region = regions.GetRegion(LoggedData.Id.ReferenceId.ToString(), 1, Task, Field);
                    mpnOpRegionRow opRegion = region.OpRegionRow; 
                    opRegion.Notes = notes;
                    FCDSites = region.FCDSites;

                    PopulateOpRegion(region, fieldOp, harvester);

                    region.AddTaskPropertyUse("SerialNumber", Machine != null ? Machine.SerialNumber : string.Empty);
                    region.AddTaskPropertyUse("Business", Properties["Grower"] as string);
                    region.AddTaskPropertyUse("Farm", Properties["Farm"] as string);
                    region.AddTaskPropertyUse("Field", Properties["Field"] as string);

                    if (Crop == null && adaptProducts.Any())
                    { 
                        if (adaptProducts.First().ProductType == ProductTypeEnum.Variety)
                        {
                            CropVarietyProduct variety = adaptProducts.First() as CropVarietyProduct;
                            Crop = Model.Catalog.Crops.FirstOrDefault(c => c.Id.ReferenceId == variety.CropId);
                        }
                    }

                    if (Crop != null)
                    {
                        opRegion.SrcCropName = Crop.Name;
                        Guid id;
                        if (adaptProducts.Any() && adaptProducts.First() != null && adaptProducts.First().Id.UniqueIds.Count > 0
                            && Guid.TryParse(adaptProducts.First().Id.UniqueIds[0].Id, out id))
                        {
                            opRegion.CropXRef = id;
                        }
                        region.AddTaskPropertyUse("Commodity", Crop.Name);
                    }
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
                        region.AddTaskPropertyUse("Task", Task);
                    }
                    if (Season.IsNotNullOrEmpty())
                    {
                        region.AddTaskPropertyUse("Season", Season.ToString());
                    }

                    double distance = 0;
                    DateTime lastTimeStamp = DateTime.MinValue;
                    double totalArea = 0;
                    int iFCDSite = 0;
                    bool useSpatial = (FCDSites.RecordCount != iFCDSite);
                    mpnFCDSites.FCDSite FCDSite = null;
                    var widths = new Dictionary<int, double>();
                    var statistic = new mpnStats();
                    foreach (SpatialRecord sr in opData.GetSpatialRecords())
                    {
                        DateTime uTime = DateTime.SpecifyKind(sr.Timestamp, DateTimeKind.Utc);
                        TimeSpan ts = uTime.Subtract(UnixEpochDate);
                        distance = ts.TotalSeconds;

                        if (useSpatial)
                        {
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
                            TimeSpan tsdiff = uTime.Subtract(lastTimeStamp);
                            double timeStampDiff = lastTimeStamp != DateTime.MinValue ? tsdiff.TotalSeconds : 0;
                            statistic.Increment(timeStampDiff);

                            if (tsdiff.Seconds < 1 && uTime.Second == lastTimeStamp.Second && tsdiff.Days == 0)
                            {
                                double? speedDistance = Machine.GetDistance(sr);
                                if (!speedDistance.HasValue) { continue; }

                                FCDSite.Distance += speedDistance.Value;
                                foreach (int value in widths.Keys)
                                {
                                    region.StatsCollection[value].Increment(Convert.ToDouble(FCDSite[value]), widths[value] * speedDistance.Value);
                                }
                                totalArea += FCDSite.Width * speedDistance.Value;
                                continue;
                            }
                            else
                            {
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
                                double duration = 1;
                                if (lastTimeStamp != DateTime.MinValue)
                                {
                                    TimeSpan tspan = uTime - lastTimeStamp;
                                    duration = tspan.TotalSeconds;
                                }
                                lastTimeStamp = uTime;
                                FCDSite.Duration = duration;
                                double? speedDistance = Machine.GetDistance(sr);
                                if (!speedDistance.HasValue)
                                {
                                    // No Source Data
                                    speedDistance = region.GetDistanceFromPreviousSite(FCDSite.Latitude, FCDSite.Longitude);
                                }
                                FCDSite.Distance = speedDistance.Value;

                                double? heading = Machine.GetHeading(sr);
                                if (!heading.HasValue)
                                {
                                    // No Source Data
                                    heading = region.GetHeadingFromPreviousSite();
                                }
                                FCDSite.Heading = heading.Value;

                                if (sr.Geometry is Point)
                                {
                                    Point pPtM = sr.Geometry as Point;
                                    FCDSite.Latitude = pPtM.Y;
                                    FCDSite.Longitude = pPtM.X;
                                    FCDSite.Elevation = pPtM.Z.HasValue ? pPtM.Z.Value * 100 : 0;
                                }
                                else
                                {
                                    throw new NotSupportedException("ADAPT data in non-point geometries is not supported.");
                                }
                            }
                        }

                        double width = 0;
                        widths = new Dictionary<int, double>();
                        foreach (mpnComponentUseRow componentUse in opRegion.ComponentUses)
                        {
                            DeereADAPTSection section = componentUse.CardComponent().SrcObject as DeereADAPTSection;
                            if (section == null)
                            {
                                mpnComponentUseRow[] sections = componentUse.GetChildComponentUses();
                                foreach (mpnComponentUseRow subcomponent in sections)
                                {
                                    DeereADAPTSection subsection = (DeereADAPTSection)subcomponent.CardComponent().SrcObject;
                                    width += subsection.GetEngagedWidth(sr) * 100;
                                }
                                continue;
                            }
                            var engaged = section.GetIsEngaged(sr);
                            region.SetComponentUseEngaged(componentUse, FCDSite, engaged);
                            if (engaged)
                            {
                                if (componentUse.Parent == null)
                                {
                                    width = Machine.GetEngagedWidth(sr) * 100;
                                }
                                double acreWidth = componentUse.Width * 100;
                                foreach (mpnSensorUseRow sensorUse in componentUse.GetSensorUses())
                                {
                                    if (!isHarvest && sensorUse.IsProductSensor && !DeereADAPTSection.IsApplyingDefinedProduct(sr, sensorUse)) { continue; }
                                    foreach (mpnSensorValueRow sensorValue in sensorUse.SensorValues)
                                    {
                                        mpnCardSensorValue value = sensorValue.CardSensorValue();
                                        if (value != null)
                                        {
                                            NumericWorkingData workingData = (NumericWorkingData)value.SrcSensor;
                                            NumericRepresentationValue numericRepresentationValue = sr.GetMeterValue(workingData) as NumericRepresentationValue;
                                            if (numericRepresentationValue != null)
                                            {
                                                double meterValue = numericRepresentationValue.Value.Value;
                                                mpnUnits srcMeterUnits = mpnUOM.GetUnit(numericRepresentationValue.Value.UnitOfMeasure.Code);
                                                mpnUnits sensorUnits = sensorUse.CardSensor().Unit;
                                                if (srcMeterUnits != sensorUnits)
                                                {
                                                    // Convert Source to Options
                                                    meterValue = mpnUOMConverter.ConvertUnits(meterValue, srcMeterUnits, sensorUnits);
                                                }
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
                        }
                        FCDSite.Width = Math.Max(width, FCDSite.Width);

                        if (!useSpatial)
                        {
                            totalArea += FCDSite.Width * FCDSite.Distance;
                        }
                        FCDSite.Engaged = FCDSite.Width > 0;
                        FCDSite.Mappable = region.DetermineMappableState(FCDSite);
                        SetPass(FCDSite, FCDSite.Engaged, region);
                        region.SetLastProperties(FCDSite);
                        iFCDSite++;
                    }
                    opRegion.MergeSignature = mpnCardRegion.GetMergeSignature(opRegion, Field, this.Task, "");
                    opRegion.Acres = mpnUOMConverter.ConvertUnits(totalArea, mpnUnits.MetersSquared, mpnUnits.Acres);

                    opRegion.DateCreated = opRegion.StartTime ?? DateTimeOffset.MinValue;

                    foreach (AgGateway.ADAPT.ApplicationDataModel.Products.Product product in adaptProducts)
                    {
                        mpnCardProduct harvesterProduct = allProducts.FindByCode(product.Id.ReferenceId.ToString());
                        region.SetProductUseValues(harvesterProduct, harvester.AreAllSectionsInline, isHarvest, mpnUnits.MetersSquared, statistic.Average);
                    }

                    region.PerformStatisticalFiltering();
                }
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
                LoggedData.ReleaseSpatialData();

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

        private void PopulateOpRegion(mpnCardRegion region, mpnFieldOpRow fieldOp, mpnCardMachine machine)
        {
            var opRegion = region.OpRegionRow;
            opRegion.Name = string.Empty;
            opRegion.Acres = 0;
            opRegion.SrcName = region.OpRegionRow.Name;
            opRegion.DatePosted = DateTime.Now;
            int crop = 0;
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
        
        private OperationTypeEnum GetBestOperationType()
        {
            bool hadPlanting = false;
            OperationTypeEnum bestOperationType = OperationTypeEnum.ApplyProduct;

            foreach (OperationData opData in OperationData)
            {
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
