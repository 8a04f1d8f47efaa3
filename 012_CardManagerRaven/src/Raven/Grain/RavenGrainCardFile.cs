/*
 * Turns grain-harvest data from a parsed card file into op regions, one avp region at a time.
 * ReadAsHarvest builds one mpnCardRegions collection, calls ReadHarvestDetails for each avp
 * region, stops early if one returns false, and then deletes sparse regions. ReadHarvestDetails
 * gets or creates the region for a segment and fills its header once through PopulateOpRegion. It
 * then turns each implement's tab rows into FCD sites keyed by timestamp, weighting moisture and
 * flow statistics by worked area. At the end it writes totals, averages and rates back to the op
 * region, its sensor values and its first product use, and runs statistical filtering.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TorraNor.Utilities;
using log4net;
using TorraNor.Utilities.UI;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Enumerations;
using TorraNor.Geometry;
using TorraNor.LandeFen.CardManager;
using TorraNor.Resource.Interfaces;
using TorraNor.LandeFen.CardManagers.Raven;
using TorraNor.FieldOps.FCD;
using System.Threading.Tasks;
using TorraNor.GIS;
using TorraNor.Utilities.UOM;
namespace TorraNor.LandeFen.CardManagers.Raven
{
    internal class RavenGrainCardFile : BaseCardFile
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public RavenGrainCardFile(string key, FileInfo fileInfo, DirectoryInfo directoryInfo, mpnCardReader reader)
            : base(key, fileInfo, directoryInfo, reader)
        { }
        #region Methods
        /// <summary>
        /// The first region that returns false stops the loop, so later regions go unread and the
        /// sparse-region cleanup does not run.
        /// </summary>
        internal bool ReadAsHarvest(ImpnCallback cb, int fileIndex, mpnFieldOpRow fieldOp)
        {
            mpnCardRegions cardRegions = new mpnCardRegions(fieldOp);
            foreach (AvpRegion avpRegion in AvpFile.Regions)
            {
                if (!ReadHarvestDetails(cb, avpRegion, fileIndex, fieldOp, cardRegions))
                {
                    return false;
                }
            }
            // Runs only after every avp region has been read, because one region can collect sites
            // across several calls.
            cardRegions.DeleteSparseRegions();
            return true;
        }

        /// <summary>
        /// The result is cb.Continue as read on entry. Any exception is logged and swallowed, so
        /// the caller still gets that value and the region keeps whatever was written before the
        /// failure.
        /// </summary>
        internal bool ReadHarvestDetails(ImpnCallback cb, AvpRegion avpRegion, int fileIndex, mpnFieldOpRow fieldOp, mpnCardRegions cardRegions)
        {
            bool returnVal = cb.Continue;
            mpnFCDSites fcdSites = null;
            try
            {
                mpnCardField field = mpnCardFile.CreateField(AvpFile.GrowerName, AvpFile.FarmName, AvpFile.FieldName);
                mpnCardProducts cardProducts = ResourceFactory.GetCardProducts(avpRegion);
                // Falls back to "Grain" when the avp region lists no products; otherwise the first
                // product's name is used.
                string grainName = "Grain";
                if (cardProducts.Count > 0)
                {
                    grainName = cardProducts[0].Name;
                }
                mpnCardMachine machine = ResourceFactory.GetHarvester("Combine");
                // The segment ID, field and task select the region; if the same segment comes up
                // again, the region that already holds its sites is returned.
                mpnCardRegion region = cardRegions.GetRegion(avpRegion.SegmentID, 1, Task, field);
                mpnOpRegionRow opRegionRow = region.OpRegionRow;
                fcdSites = region.FCDSites;
                // An empty product-use list marks a region that has not been filled yet, so the
                // header fields and small-area qualifiers are set only once per region.
                if (region.OpRegionRow.ProductUses.Count == 0)
                {
                    PopulateOpRegion(region, machine, grainName);
                    region.SmallAreaQualifierWidth = 30.48;
                    region.SmallAreaQualifierDistance = 30.48;
                }
                region.AddTaskPropertyUse("LoadVar", "Unknown", true);
                region.AddTaskPropertyUse("Grower", AvpFile.GrowerName, true);
                region.AddTaskPropertyUse("Farm", AvpFile.FarmName, true);
                region.AddTaskPropertyUse("Field", AvpFile.FieldName, true);
                // lastUTC ends up holding the largest work width seen over all rows, and that
                // value is later written as the first component's width.
                double currentUTC = 0.0, lastUTC = 0.0;
                foreach (Implement implement in AvpFile.Implements)
                {
                    // The moisture value comes from the column found under implementEngagedKey and
                    // the flow value from the column under implementPick; an index of -1 means the
                    // column was not found.
                    string implementEngagedKey = "D99";
                    string implementPick = "D90";
                    string sectionEngagedKey = "R13";
                    double pounds, moisture;
                    int implementEngagedIndex = -1;
                    int implementFlowIndex = -1;
                    int sectionEngagedIndex = -1;

                    string implSegKey = ImplementSegment.BuildKey(implement, avpRegion);
                    var implSeg = avpRegion.ImplementSegments[implSegKey];
                    if (implSeg.Columns.Contains(implementPick))
                    {
                        implementFlowIndex = implSeg.Columns[implementPick].TabIndex;
                    }
                    if (implSeg.Columns.Contains(implementEngagedKey))
                    {
                        implementEngagedIndex = implSeg.Columns[implementEngagedKey].TabIndex;
                    }
                    double implementWidth = ResourceFactory.GetMachineWidth(implSeg);
                    // All three factors convert metres to centimetres, so sites store width,
                    // elevation and distance in centimetres; for example, a 9 m width becomes 900.
                    double distanceMultiplier = mpnUOMConverter.ConvertUnits(1.0, "m", "cm");
                    double widthMultiplier = mpnUOMConverter.ConvertUnits(1.0, "m", "cm");
                    double elevationMultiplier = mpnUOMConverter.ConvertUnits(1.0, "m", "cm");
                    // Maps each timestamp, in seconds, to the FCDID of the site made for it, so
                    // rows of this implement that share a timestamp land on one site.
                    Dictionary<double, int> uniqueUTCs = new Dictionary<double, int>();
                    DateTime lastTime = DateTime.MinValue;
                    int numSites = 0;
                    foreach (TabFileRow row in implement.GetSitesForRegion(avpRegion.SegmentID))
                    {
                        if (row.LegacyOpRegionKey == "\u001a" || row.LegacyOpRegionKey == "")
                        {
                            break;
                        }
                        int numEngaged = 0;
                        mpnFCDSites.FCDSite site = null;
                        double workArea = 0;
                        numSites++;
                        double workWidth = implementWidth;
                        // Work width starts at the full implement width and drops by the width of
                        // each section whose engaged column reads 0; for example, a 9 m implement
                        // with one 3 m section off gives 6 m.
                        foreach (Section section in implSeg.Sections)
                        {
                            if (section.Columns.Contains(sectionEngagedKey))
                            {
                                sectionEngagedIndex = section.Columns[sectionEngagedKey].TabIndex;
                            }
                            if (row.GetRowValueAsInt(sectionEngagedIndex) == 0)
                            {
                                workWidth -= section.Width;
                            }
                            else
                            {
                                numEngaged++;
                            }
                        }

                        DateTime timeStamp = row.Timestamp;
                        TimeSpan span = timeStamp.Subtract(UnixEpochDate);
                        currentUTC = span.TotalSeconds;
                        // A repeated timestamp reuses the earlier site, and the row is skipped if
                        // no section is engaged. Otherwise its moisture and flow overwrite the
                        // site's values and are added to the statistics again.
                        if (uniqueUTCs.ContainsKey(currentUTC))
                        {
                            site = fcdSites.FindByFCDID(uniqueUTCs[currentUTC]);
                            if (numEngaged == 0)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            site = fcdSites.NewSite();
                            site.UTC = currentUTC;
                            if (!uniqueUTCs.ContainsKey(currentUTC))
                            {
                                uniqueUTCs.Add(currentUTC, site.FCDID);
                            }
                            // The op region's start and end times widen to cover the timestamp of
                            // each new site.
                            if (opRegionRow.SafeStartTime > timeStamp)
                            {
                                opRegionRow.StartTime = timeStamp;
                            }
                            if (opRegionRow.SafeEndTime < timeStamp)
                            {
                                opRegionRow.EndTime = timeStamp;
                            }

                            site.Longitude = row.Longitude;
                            site.Latitude = row.Latitude;
                            site.Width = workWidth * widthMultiplier;
                            if (lastUTC < workWidth)
                            {
                                lastUTC = workWidth;
                            }
                            // Duration is the gap since the last later timestamp. It stays 1
                            // second for the first row or for a timestamp that is not after the
                            // last one; for example, rows 2 s apart give 2.
                            double duration = 1;
                            if (timeStamp > lastTime)
                            {
                                if (lastTime != DateTime.MinValue)
                                {
                                    duration = (timeStamp - lastTime).TotalSeconds;
                                }
                                lastTime = timeStamp;
                            }
                            site.Duration = duration;
                            site.Elevation = row.Elevation * elevationMultiplier;
                            site.Heading = row.Heading;
                            // Distance is speed times duration times 100, so distance divided by
                            // duration is speed times 100, and any speed above 10 marks the site
                            // Unqualified.
                            site.Distance = row.Speed * duration * distanceMultiplier;
                            if (site.Distance / site.Duration > 1000.0)
                            {
                                site.Mappable = mpnMappableStates.Unqualified;
                            }
                        }
                        // Area is in square centimetres and weights both statistics; for example,
                        // 200 cm travelled at a 900 cm width gives 180000 cm², which is 18 m².
                        workArea = site.Distance * site.Width;

                        moisture = row.GetRowValueAsDouble(implementEngagedIndex);
                        // Converted from percent by mass to percent by volume before it is stored
                        // on the site and weighted into the moisture average.
                        moisture = mpnUOMConverter.ConvertUnits(moisture, mpnUnits.PercentByMass, mpnUnits.PercentByVolume);

                        site[region.AdjustmentIndex] = moisture;
                        region.MoistureStats.Increment(moisture, workArea);

                        pounds = row.GetRowValueAsDouble(implementFlowIndex);
                        // The site stores flow as the raw value per second of duration, while the
                        // statistics add the raw value itself, so FlowStats.Sum is the total.
                        if (site.Duration > 0)
                        {
                            site[region.FlowIndex] = pounds / site.Duration;
                        }
                        region.FlowStats.Increment(pounds, workArea);

                        // A site counts as engaged if it was already marked engaged or any section
                        // in this row is engaged; the mappable state and pass are then worked out
                        // from the updated site.
                        bool engaged = site.Engaged || numEngaged > 0;
                        site.Engaged = engaged;
                        site.Mappable = region.DetermineMappableState(site);
                        SetPass(site, engaged, region);
                        region.SetLastProperties(site);
                    }
                }

                // FlowStats.Weight is the summed worked area in square centimetres, and it
                // supplies the region's acres as well as the product use's acres and hectares.
                opRegionRow.Acres = mpnUOMConverter.ConvertUnits(region.FlowStats.Weight, mpnUnits.SquareCentimeters, mpnUnits.Acres);
                opRegionRow.DateCreated = opRegionRow.SafeStartTime;
                // The name is the earliest timestamp written as month/day hour:minute.
                opRegionRow.Name = $"{opRegionRow.SafeStartTime:MM/dd HH:mm}";
                opRegionRow.ComponentUses[0].Width = lastUTC;
                mpnSensorValueRow moistureRow = region.GetSensorValue(region.AdjustmentIndex);
                // Both the value and the source value take the area-weighted average.
                moistureRow.Value = region.MoistureStats.WeightedAverage;
                moistureRow.SrcValue = region.MoistureStats.WeightedAverage;
                mpnSensorValueRow flowRow = region.GetSensorValue(region.FlowIndex);
                flowRow.Value = region.FlowStats.WeightedAverage;
                flowRow.SrcValue = region.FlowStats.WeightedAverage;
                mpnProductUseRow grainUseRow = opRegionRow.ProductUses[0];
                grainUseRow.SrcQuantity = region.FlowStats.Sum;
                grainUseRow.Acres = mpnUOMConverter.ConvertUnits(region.FlowStats.Weight, mpnUnits.SquareCentimeters, mpnUnits.Acres);
                grainUseRow.SrcArea = mpnUOMConverter.ConvertUnits(region.FlowStats.Weight, mpnUnits.SquareCentimeters, mpnUnits.Hectares);
                grainUseRow.SrcAreaUnit = mpnUnits.Hectares.ToString();
                grainUseRow.SrcRateUnit = mpnUOMConverter.CreateCompositeUnit(mpnUnits.MetricTons, mpnUnits.Hectares).ToString();
                // The check on acres keeps a region with no worked area from dividing by zero;
                // otherwise the rate is the flow sum per hectare, in the composite unit set just
                // above.
                if (grainUseRow.Acres > 0)
                {
                    double loadVar = grainUseRow.SrcQuantity / grainUseRow.SrcArea;
                    grainUseRow.SrcRate = loadVar;
                }
                region.PerformStatisticalFiltering(null);
            }
            catch (Exception exception)
            {
                _logger.Error("Error reading Raven Harvest data: " + exception.Message + " in " + AvpFile.DiagnosticIdentifier, exception);
            }
            return returnVal;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Called only for a region with no product uses. It sets the header fields that do not
        /// depend on rows; name and acres start empty and zero and are filled at the end of
        /// ReadHarvestDetails.
        /// </summary>
        private void PopulateOpRegion(mpnCardRegion region, mpnCardMachine machine, string grainName)
        {

            mpnOpRegionRow opRegionRow = region.OpRegionRow;
            opRegionRow.Name = string.Empty;
            opRegionRow.Acres = 0.0;
            // Name was cleared just above, so SrcName starts as an empty string.
            opRegionRow.SrcName = region.OpRegionRow.Name;
            opRegionRow.MonitorBrand = "Raven";
            opRegionRow.MonitorModel = "";
            opRegionRow.CardManagerRef = CardReader.CardManager.Key;
            opRegionRow.SrcCropName = grainName;
            opRegionRow.DatePosted = DateTime.Now;
            int year = 0;
            // If Season does not parse as an integer, SrcCropYear is left unchanged.
            if (int.TryParse(Season, out year))
            {
                opRegionRow.SrcCropYear = year;
            }
            region.PopulateMachineUseHierarchy(machine);
        }
        #endregion
    }
}
