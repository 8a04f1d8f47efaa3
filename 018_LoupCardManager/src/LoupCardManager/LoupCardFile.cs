using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.FieldOps;
using TorraNor.FieldOps.FCD;
using TorraNor.Utilities;
using TorraNor.Utilities.UI;
using System;
using System.IO;
using System.Reflection;
using TorraNor.Utilities.UOM;

namespace TorraNor.LandeFen.CardManagers.Loup
{
    /// <summary>
    /// A single Loup text file. The file is parsed line by line into harvest regions and FCD sites.
    /// </summary>
    public class LoupCardFile : mpnCardFile
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public LoupCardFile(string key, FileInfo fileInfo, mpnCardReader reader)
            : base(key, reader)
        {
            FileInfo = fileInfo;

            FullPath = fileInfo.FullName;
            Selected = true;

            Name = Path.GetFileName(FullPath);
            // The file's creation time stands in for the record date whenever no date or time
            // columns are present.
            Date = new DateTime?(fileInfo.CreationTime);
            Task = "Harvest";
            // Season "0" parses, so PopulateOpRegion sets SrcCropYear to 0.
            Season = "0";
        }

        internal FileInfo FileInfo { get; }
        internal bool IsValid => FileInfo != null;

        /// <summary>
        /// Line prefixes: DN defines columns, VH is skipped, VN holds values, and ZN closes the
        /// current region and opens a new one. Returns false if any exception escapes. The finally
        /// block still commits the last region.
        /// </summary>
        internal bool ReadAsHarvest(ImpnCallback cb, mpnFieldOpRow fieldOp)
        {
            bool result = true;
            var cardRegions = new mpnCardRegions(fieldOp);
            mpnCardRegion region = null;

            try
            {
                if (File.Exists(FullPath))
                {
                    Column[] columns = null;
                    // A single record is shared by all value lines, so an empty field keeps the
                    // value from an earlier line.
                    var harvestRecord = new HarvestRecord(this.Date ?? DateTime.MinValue);
                    double cm2ToHa = mpnUOMConverter.ConvertUnits(1, mpnUnits.SquareCentimeters, mpnUnits.Hectares);

                    // This variable is never assigned here. CreateOpRegion assigns only its own
                    // parameter, so every region fetches its harvester from ResourceFactory.
                    mpnCardMachine harvester = null;

                    using (var sr = File.OpenText(FullPath))
                    {
                        // Peek returns -1 at end of file, which ends the loop.
                        while (sr.Peek() > 0)
                        {
                            // The first region is created lazily, so a file with no ZN line still
                            // gets one region. Only this path sets the small area qualifiers.
                            if (region == null)
                            {
                                region = CreateOpRegion(cardRegions, harvester);
                                region.SmallAreaQualifierDistance = 2;
                                region.SmallAreaQualifierWidth = 20;
                            }

                            var line = sr.ReadLine();

                            if (line.StartsWith("DN"))
                                columns = ReadDefinitionsLine(line);
                            else if (line.StartsWith("VH"))
                                continue;
                            else if (line.StartsWith("VN"))
                            {
                                // Columns are updated in place and the return value is unused.
                                // When the field count differs from the definitions, the previous
                                // values stay and are processed again.
                                ReadValueLine(columns, line);
                                if (columns != null)
                                {
                                    harvestRecord = ProcessColumns(columns, harvestRecord);
                                    // A latitude of 0 means no position has been read yet, so no
                                    // site is added.
                                    if (harvestRecord.Latitude != 0)
                                        UpdateFCD(harvestRecord, region, cm2ToHa);
                                }
                            }
                            else if (line.StartsWith("ZN"))
                            {
                                if (region != null)
                                {
                                    // The sites are committed before a new region replaces this
                                    // one. Otherwise its FCD changes would never be accepted.
                                    region.OpRegionRow.FCD.AcceptChanges();
                                    ResetFCDMappableState(region.OpRegionRow.FCD);
                                }
                                region = CreateOpRegion(cardRegions, harvester);
                            }
                        }
                    }
                }
            }
            catch (Exception x)
            {
                _logger.Error("Error reading Loup data: " + x.Message, x);
                result = false;
            }
            finally
            {
                // Runs on success and on error, so the region being filled is always committed.
                if (region != null)
                {
                    region.OpRegionRow.FCD.AcceptChanges();
                    ResetFCDMappableState(region.OpRegionRow.FCD);
                }
            }

            return result;
        }

        /// <summary>
        /// Each call uses a key made of the path plus a fresh GUID, so every call yields a distinct
        /// region. It is populated only when it has no product uses yet.
        /// </summary>
        private mpnCardRegion CreateOpRegion(mpnCardRegions regions, mpnCardMachine harvester)
        {
            // There is no region_index for Toolbox files.  just create it with a new GUID
            var _fileguid = FullPath + Guid.NewGuid().ToString();
            var region = regions.GetRegion(_fileguid, -1, "Harvest", null);
            if (harvester == null)
                harvester = ResourceFactory.GetHarvester();
            if (region.OpRegionRow.ProductUses.Count == 0)
                PopulateOpRegion(region, harvester);

            return region;
        }

        /// <summary>
        /// Appends one FCD site for the record. It also updates the region's running totals,
        /// weighted averages, product use and task properties.
        /// </summary>
        private void UpdateFCD(HarvestRecord harvestRecord, mpnCardRegion region, double cm2ToHa)
        {
            var fcd = region.FCDSites;
            var opRegionRow = region.OpRegionRow;

            var site = fcd.NewSite();

            var dateTimeStamp = harvestRecord.DateTimeStamp;
            // Widens the region's time span to include this point.
            if (opRegionRow.SafeStartTime > dateTimeStamp)
                opRegionRow.StartTime = dateTimeStamp;
            if (opRegionRow.SafeEndTime < dateTimeStamp)
                opRegionRow.EndTime = dateTimeStamp;

            var utc = dateTimeStamp.Subtract(UnixEpochDate);
            site.UTC = utc.TotalSeconds;
            // Both values are seconds since UnixEpochDate. A gap of zero or less, on the first
            // site or with repeated or out-of-order stamps, is stored as 1 second.
            var duration = site.UTC - region.LastUTC;
            site.Duration = duration > 0 ? duration : 1;

            site.Longitude = harvestRecord.Longitude;
            site.Latitude = harvestRecord.Latitude;
            site.Heading = region.GetHeadingFromPreviousSite();

            site.Distance = region.GetDistanceFromPreviousSite(site.Latitude, site.Longitude);

            site.Width = harvestRecord.Width;
            site.Elevation = mpnUOMConverter.ConvertUnits(harvestRecord.Elevation, mpnUnits.Meters, mpnUnits.Feet);

            // Distance times width, treated as square centimetres. Example: 200 × 900 = 180000
            // cm², which is 0.0018 ha. NaN skips every area-weighted update below.
            var sqCmArea = site.Distance * site.Width;
            if (!double.IsNaN(sqCmArea))
            {
                opRegionRow.Acres += mpnUOMConverter.ConvertUnits(sqCmArea, mpnUnits.SquareCentimeters, mpnUnits.Acres);

                var moisture = harvestRecord.MoistureContent;
                site[region.AdjustmentIndex] = moisture;
                region.MoistureStats.Increment(moisture, sqCmArea);

                var flow = harvestRecord.WetLogYield;
                if (sqCmArea > 0)
                    site[region.FlowIndex] = flow / (sqCmArea * cm2ToHa);

                region.FlowStats.Increment(flow, sqCmArea);
            }
            site.Engaged = true;

            site.Mappable = region.DetermineMappableState(site);

            SetPass(site, site.Engaged, region);
            region.SetLastProperties(site);

            opRegionRow.DateCreated = opRegionRow.StartTime ?? DateTimeOffset.MinValue;

            // Record width divided by 100 (900 becomes 9). The component keeps the widest value
            // seen.
            if (opRegionRow.ComponentUses[0].Width < (harvestRecord.Width / 100))
                opRegionRow.ComponentUses[0].Width = harvestRecord.Width / 100;

            var moistureSeries = region.GetSensorValue(region.AdjustmentIndex);
            moistureSeries.Value = region.MoistureStats.WeightedAverage;
            moistureSeries.SrcValue = region.MoistureStats.WeightedAverage;

            var yieldSeries = region.GetSensorValue(region.FlowIndex);
            yieldSeries.Value = region.FlowStats.WeightedAverage;
            yieldSeries.SrcValue = region.FlowStats.WeightedAverage;

            var productUse = opRegionRow.ProductUses[0];
            // SrcQuantity is the sum of WetLogYield over all sites, and SrcArea is the summed
            // weight in cm². The rate below divides the quantity by the region's acres converted
            // to hectares.
            productUse.SrcQuantity = region.FlowStats.Sum; //metric prior to conversion
            productUse.Name = harvestRecord.CropName;
            productUse.SrcName = harvestRecord.CropName;
            productUse.Acres = opRegionRow.Acres;
            productUse.SrcArea = region.FlowStats.Weight;
            productUse.SrcAreaUnit = "cm2";

            if (opRegionRow.Acres > 0)
            {

                double rate = productUse.SrcQuantity / mpnUOMConverter.ConvertUnits(opRegionRow.Acres, mpnUnits.Acres, mpnUnits.Hectares);
                productUse.SrcRate = rate;
            }

            // These names must match the ones added in PopulateOpRegion. Grower is never
            // overwritten here.
            var farm = opRegionRow.TaskPropertyUses;
            foreach (var pr in farm)
            {
                if (pr.Name == "Farm Number")
                    pr.Value = harvestRecord.FarmNumber.ToString();
                if (pr.Name == "Farm")
                    pr.Value = harvestRecord.FarmName;
                if (pr.Name == "Field Number")
                    pr.Value = harvestRecord.FieldNumber.ToString();
                if (pr.Name == "Field")
                    pr.Value = harvestRecord.FieldName;
                if (pr.Name == "Crop")
                    pr.Value = harvestRecord.CropName;
                if (pr.Name == "Variety")
                    pr.Value = harvestRecord.VarietyName;
                if (pr.Name == "MachineID")
                    pr.Value = harvestRecord.MachineID.ToString();
            }
        }

        private void PopulateOpRegion(mpnCardRegion region, mpnCardMachine harvester)
        {
            var opRegionRow = region.OpRegionRow;

            opRegionRow.Name = "Unknown Load";
            opRegionRow.Acres = 0;
            opRegionRow.DatePosted = DateTime.Now;
            opRegionRow.SrcCropName = "Unknown Crop";
            opRegionRow.SrcName = region.OpRegionRow.Name;
            opRegionRow.MonitorBrand = "Loup";
            opRegionRow.MonitorModel = "Unknown";

            
            // The card manager key is converted to a Guid through its string form.
            opRegionRow.CardManagerRef = new Guid(CardReader.CardManager.Key.ToString());
            int year = 0;
            if (int.TryParse(this.Season, out year))
                opRegionRow.SrcCropYear = year;

            region.PopulateMachineUseHierarchy(harvester);

            // Grower
            region.AddTaskPropertyUse("Grower", "Unknown Grower", false);

            // Farm
            region.AddTaskPropertyUse("Farm", "Unknown Farm", false);

            // Field
            region.AddTaskPropertyUse("Field", string.Empty, false);

            //Toolbox Task Properties
            region.AddTaskPropertyUse("Farm Number", string.Empty, false);
            region.AddTaskPropertyUse("MachineID", string.Empty, false);
            region.AddTaskPropertyUse("Field Number", string.Empty, false);

            region.AddTaskPropertyUse("Crop", string.Empty, false);
            region.AddTaskPropertyUse("Variety", string.Empty, false);
        }

        /// <summary>
        /// The line is split on '@'. The first entry still begins with "DN", so it takes the D
        /// branch. Other entries are fixed width: a 5-digit reference, 2-digit length and 1-digit
        /// decimals. For example, "00201090" gives reference 201, 9 characters and 0 decimals.
        /// </summary>
        private static Column[] ReadDefinitionsLine(string line)
        {
            try
            {
                var columnNames = line.Split('@');
                Column[] columns = new Column[columnNames.Length];
                for (int i = 0; i < columnNames.Length; i++)
                {
                    var columnEntry = columnNames[i];
                    Column column = new Column();
                    // An empty entry, such as one after a trailing '@', makes Substring throw. The
                    // whole line then returns null.
                    if (columnEntry.Substring(0, 1) == "D" || columnEntry.Substring(0, 1) == "V")
                    {
                        //Job Number in a comment ie: DJob Number:...@
                        columnEntry = columnEntry.Substring(2);
                        column.Name = "JobNumber";
                        column.Value = columnEntry;
                    }
                    else
                    {
                        // Unparseable fields fall back to 0.
                        int refNum = ParseExtensions.TryParse<int>(columnEntry.Substring(0, 5), 0);
                        column.ReferenceNumber = refNum;
                        int numChars = ParseExtensions.TryParse<int>(columnEntry.Substring(5, 2), 0);
                        column.NumberOfCharacters = numChars;
                        int decimals = ParseExtensions.TryParse<int>(columnEntry.Substring(7, 1), 0);
                        column.Decimals = decimals;
                    }
                    columns[i] = column;
                }
                return columns;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// A new pass starts when engagement begins or when either coordinate jumps more than
        /// 0.0003 degrees from the last site.
        /// </summary>
        protected override void SetPass(mpnFCDSites.FCDSite site, bool engaged, mpnCardRegion region)
        {
            if ((engaged && !region.LastEngaged)
                || (Math.Abs(site.Longitude - region.LastLongitude) > 0.0003)
                || (Math.Abs(site.Latitude - region.LastLatitude) > 0.0003))
            {
                region.LastPass++;
            }
            site.Pass = region.LastPass;
        }

        private static Column[] ReadValueLine(Column[] columns, string line)
        {
            try
            {
                // Values line up with definitions by position. The leading "VN…" entry pairs with
                // the "DN…" JobNumber column.
                var values = line.Split('@');
                if (columns != null && values.Length == columns.Length)
                {
                    for (int i = 0; i < values.Length; i++)
                    {
                        var value = values[i];
                        var column = columns[i];

                        column.Value = value.ToString().Trim();

                        columns[i] = column;
                    }//next value
                }
                return columns;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Scales raw integers into units. References 10 and 16 are divided by 100, 13 and 17 by
        /// 100000, and 204 by 10. References 201 and 202 are divided by 1e6, so 45123456 becomes
        /// 45.123456.
        /// </summary>
        private static HarvestRecord ProcessColumns(Column[] columns, HarvestRecord hr)
        {
            foreach (Column column in columns)
            {
                // Empty fields are skipped, so the record keeps its earlier value. JobNumber
                // columns have reference 0 and match no case.
                if (!column.Value.IsNullOrEmpty())
                {
                    switch (column.ReferenceNumber)
                    {
                        case 4:
                            // Several references feed the same property (4/210, 5/208, 6/120,
                            // 19/9004, 20/9005), and the later column in the line wins. A parse
                            // failure propagates to ReadAsHarvest, which then returns false.
                            hr.DateStamp = double.Parse(column.Value);
                            break;
                        case 5:
                            hr.TimeStamp = double.Parse(column.Value);
                            break;
                        case 6:
                            hr.Width = double.Parse(column.Value);
                            break;
                        case 120:
                            hr.Width = double.Parse(column.Value);
                            break;
                        case 10:
                            hr.DryYield = double.Parse(column.Value) / 100;
                            break;
                        case 12:
                            hr.MoistureContent = double.Parse(column.Value) / 100;
                            break;
                        case 13:
                            hr.DryLogYield = double.Parse(column.Value) / 100000;
                            break;
                        case 15:
                            hr.CropTypeIndex = int.Parse(column.Value);
                            break;
                        case 16:
                            hr.WetYield = double.Parse(column.Value) / 100;
                            break;
                        case 17:
                            hr.WetLogYield = double.Parse(column.Value) / 100000;
                            break;
                        case 19:
                            hr.CropName = column.Value;
                            break;
                        case 20:
                            hr.VarietyName = column.Value;
                            break;
                        case 201:
                            hr.Latitude = double.Parse(column.Value) / 1000000;
                            break;
                        case 202:
                            hr.Longitude = double.Parse(column.Value) / 1000000;
                            break;
                        case 204:
                            hr.Elevation = double.Parse(column.Value) / 10;
                            break;
                        case 208:
                            hr.TimeStamp = double.Parse(column.Value);
                            break;
                        case 210:
                            hr.DateStamp = double.Parse(column.Value);
                            break;
                        case 9000:
                            hr.FarmNumber = int.Parse(column.Value);
                            break;
                        case 9001:
                            hr.FarmName = column.Value;
                            break;
                        case 9002:
                            hr.FieldNumber = int.Parse(column.Value);
                            break;
                        case 9003:
                            hr.FieldName = column.Value;
                            break;
                        case 9004:
                            hr.CropName = column.Value;
                            break;
                        case 9005:
                            hr.VarietyName = column.Value;
                            break;
                        case 9006://Harvester ID
                            hr.MachineID = int.Parse(column.Value);
                            break;
                    }
                }
            }
            return hr;
        }
    }
}
