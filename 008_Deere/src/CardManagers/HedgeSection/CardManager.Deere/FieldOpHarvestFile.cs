/*
 * Reads one harvest shapefile and turns its features into card regions and FCD sites with flow and
 * moisture values. Features are sorted by machine, timestamp and section when a machine column
 * exists. They are then walked in order and grouped into a new region whenever the variety, the
 * machine or a time gap changes. Consecutive features with the same timestamp merge into one site
 * through CreateOrUpdateSite, whose ref parameters carry the current site, the last timestamp and
 * the merged geometry from one call to the next. UpdateOpRegionTotals rolls each region's weighted
 * stats into acres, averages and product-use figures before the region is replaced, and once more
 * at the end.
 */
using static Lanvolio.Shapefile.Net.Dbf;
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.FieldOps;
using TorraNor.FieldOps.FCD;
using TorraNor.Geometry;
using TorraNor.Utilities;
using TorraNor.Utilities.UI;
using TorraNor.Utilities.UOM;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using static Lanvolio.Shapefile.Net.Shapefile;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    public class FieldOpHarvestFile : FieldOperationsCardFile
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public FieldOpHarvestFile(string key, System.IO.FileInfo fileInfo, DateTime time, string cropName, FieldOpMetadata metadata, mpnCardReader reader) : base(key, fileInfo, time, cropName, metadata, reader)
        {
            FileType = FieldOperationsFileType.Harvest;
        }

        /// <summary>
        /// Returns the callback's Continue value read before processing. Exceptions thrown while
        /// building regions are logged and swallowed, so the caller still gets that value. Any
        /// regions and sites written before the failure stay as they are.
        /// </summary>
        internal bool ReadAsHarvest(ImpnCallback cb, mpnCardRegions regions)
        {
            string shapeFile = FullPath;
            var options = new Lanvolio.Shapefile.Net.Shapefile.Options { CaseInsensitive = true };
            using (var shapefile = new Lanvolio.Shapefile.Net.Shapefile(shapeFile, options: options))
            {
                _logger.Debug($"Loaded feature set");
                _logger.Debug($"{shapefile.Count:#,##0} features to process");

                // Returning here keeps the shapefile[0] reads below from running on an empty file.
                if (!shapefile.Any())
                {
                    _logger.Warn($"Shapefile has no features: {FullPath}");
                    return cb.Continue;
                }

                // Without a machine column the features keep their file order, and pass splitting
                // and site merging follow that order instead.
                if (shapefile.Attributes.Contains(MachineIDColumn))
                {
                    var countdown = shapefile.Count;
                    // The countdown reaches zero after as many key evaluations as there are
                    // features, and only then is the debug line logged.
                    shapefile.Sort(f => { if (--countdown == 0) { _logger.Debug("Loaded all sort keys"); } return (GetMachine(f), GetTimestamp(f), GetSection(f)); }); // sort by machine, timestamp, then section
                    _logger.Debug("Done sorting");
                }

                bool result = cb.Continue;

                // The crop ID is filled from the first feature only when none was set beforehand.
                if ((CropID == 0) && (shapefile.Count > 0))
                {
                    CropID = GetCrop(shapefile[0]).TryParse(0);
                }

                try
                {
                    string currentVariety = string.Empty;
                    mpnCardRegion cardRegion = null;
                    mpnOpRegionRow opRegion = null;

                    double? harvestedCropMoisture;
                    double harvestedCropFlow = 0;

                    // previousTimestamp starts at MinValue, so the first feature's gap test is
                    // true for any realistic MaximumTimeGap. That raises the pass counter and
                    // forces the first region lookup. The timestamp is then advanced through the
                    // ref parameter of CreateOrUpdateSite, not in this method.
                    int passCounter = 1;
                    DateTime previousTimestamp = DateTime.MinValue;
                    // Seeding this from the first feature keeps that feature from also counting as
                    // a machine change.
                    int previousMachineID = GetMachine(shapefile[0]);

                    mpnGeometry siteGeometry = null;
                    mpnFCDSites.FCDSite site = null;

                    // Get Machine and Sensor information
                    mpnCardMachine machineInformation;
                    mpnCardSensor harvestSensor;
                    bool isCotton = false;

                    // Single throws if the picker or separator component, or its flow sensor, is
                    // missing or appears twice. The catch below logs that, and the file yields no
                    // regions.
                    if (Crop.Equals("Cotton", StringComparison.OrdinalIgnoreCase))
                    {
                        machineInformation = FieldOpResourceFactory.GetCottonHarvester();
                        harvestSensor = machineInformation.Components.Single(c => c.Name == "Picker").Sensors.Single(s => s.Name == "CottonFlow");
                        isCotton = true;
                    }
                    else
                    {
                        machineInformation = FieldOpResourceFactory.GetHarvester(Crop);
                        harvestSensor = machineInformation.Components.Single(c => c.Name == "Separator").Sensors.Single(s => s.Name == "GrainFlow");
                    }

                    // Get unit conversions for Harvest (usually wetmass)
                    mpnUnits massUnits = mpnUOM.GetUOM(harvestSensor.Unit).Numerator; // usually mpnUnits.KilogramsMetric
                    // The mass-per-area unit comes from the metadata column for harvest mass per
                    // area, and defaults to tons per acre when that column has no entry.
                    var fieldOpMetadataAttribute = MetaData.DataAttributes[HarvestMassPerAreaColumn];
                    mpnUnits moassPerAreaUnits = fieldOpMetadataAttribute == null ? mpnUOM.GetUOM(mpnUnits.TONS, mpnUnits.ACRE).Unit : fieldOpMetadataAttribute.Unit; // usually mpnUnits.MetricTonsPerHa
                    mpnUnits areaUnits = mpnUOM.GetUOM(moassPerAreaUnits).Denominator; // usually mpnUnits.Hectares
                    mpnUnits internallyUsedMassPerAreaUnits = mpnUOM.GetUOM(moassPerAreaUnits).Numerator; // usually mpnUnits.MetricTonsMetric
                    // These factors turn a yield in mass per area, times an area in cm², into the
                    // sensor's mass unit. Example: a yield of 2 per acre over 4,046,856 cm² (0.1
                    // acre) gives 2 × 0.1 = 0.2 mass units before the mass factor is applied.
                    double conversionAreaAdjustment = mpnUOMConverter.ConvertUnits(1, mpnUnits.CENTIMETER_SQUARED, areaUnits); // convert Area
                    double conversionMassAdjustment = mpnUOMConverter.ConvertUnits(1, internallyUsedMassPerAreaUnits, massUnits); // convert Mass

                    // write out status of file conversion to console, set up update to log statement every 20 seconds
                    Stopwatch statusTimer = Stopwatch.StartNew();
                    int previousPercentage = 0;
                    int featureNumber = 0; // the feature's place in the sorted order
                    // Features without geometry are skipped. Progress is logged only when the
                    // percentage has risen and at least 20 seconds have passed since the last log.
                    foreach (var feature in shapefile.Where(f => f.Geometry != null))
                    {
                        int currentPercentage = feature.Index * 100 / shapefile.Count;
                        if (currentPercentage > previousPercentage)
                        {
                            if (statusTimer.Elapsed.TotalSeconds >= 20)
                            {
                                _logger.Debug($"{currentPercentage}% processed");
                                previousPercentage = currentPercentage;
                                statusTimer.Restart();
                            }
                        }

                        // Handle multiple machines on same field
                        int machineID = GetMachine(feature);
                        // previousTimestamp here is the value CreateOrUpdateSite stored while
                        // handling the previous feature.
                        bool timeGap = GetTimestamp(feature) - previousTimestamp > MaximumTimeGap;
                        if (timeGap || machineID != previousMachineID)
                        {
                            passCounter++; // if machineIDs are different we assume it is multiple machines.
                        }

                        string variety = GetVariety(feature);
                        // Before switching regions, the outgoing region's totals are flushed,
                        // because the loop only flushes a region when it is replaced.
                        if ((variety != currentVariety) || (timeGap) || (machineID != previousMachineID))
                        {
                            if (cardRegion != null)
                            {
                                UpdateOpRegionTotals(cardRegion);
                            }

                            string opRegionKey = MetaData.FieldOperationId + variety;
                            // The region key joins the field operation ID with the variety, and
                            // the pass counter is passed with it.
                            cardRegion = regions.GetRegion(opRegionKey, passCounter, Task);
                            cardRegion.SmallAreaQualifierWidth = 30.48; // 30.48 cm (12 inch)/sec (1 ft)
                            cardRegion.SmallAreaQualifierDistance = 30.48; // 30.48 cm (12 inch) distance
                            opRegion = cardRegion.OpRegionRow;
                            // CreateOrUpdateSite calls opRegion.FCD.NewSite, which relies on the
                            // FCD created here.
                            var fcd = cardRegion.FCDSites; // make sure FCD is created
                            if (cardRegion.OpRegionRow.ProductUses.Count == 0)
                            {
                                PopulateOpRegion(cardRegion, machineInformation, variety);
                            }
                            currentVariety = variety;
                            // previousMachineID only changes inside this branch, and any machine
                            // change always enters it.
                            previousMachineID = machineID;
                        }

                        // Create FCD Sites
                        CreateOrUpdateSite(ref site, ref previousTimestamp, ref siteGeometry, opRegion, feature, featureNumber++, shapefile.Count, machineInformation.WidthInMeters * 100, isHarvest: true);

                        // Set data related values
                        double workRateSquareMeters = GetWidth(feature) * _widthConversion * site.Distance; // convert widths from inches to centimeters

                        // Moisture is weighted by the feature's worked area. When several features
                        // share a site, each one overwrites the site's adjustment slot.
                        harvestedCropMoisture = GetMoisture(feature);
                        if (harvestedCropMoisture != null)
                        {
                            site[cardRegion.AdjustmentIndex] = (double)harvestedCropMoisture;
                            cardRegion.MoistureStats.Increment((double)harvestedCropMoisture, workRateSquareMeters);
                        }

                        // A non-positive duration, which occurs when the timestamp goes backwards,
                        // gives zero flow. Non-cotton crops use wet mass. Cotton without moisture
                        // uses the alternate mass and records moisture as 100. Cotton with
                        // moisture uses the bale count.
                        if (site.Duration > 0)
                        {
                            if (!isCotton)
                            {
                                harvestedCropFlow = ((GetWetMass(feature) ?? 0) * conversionMassAdjustment * conversionAreaAdjustment * workRateSquareMeters) / site.Duration;
                            }
                            else if (!harvestedCropMoisture.HasValue)
                            {
                                harvestedCropFlow = ((GetAlternateMass(feature) ?? 0) * conversionMassAdjustment * conversionAreaAdjustment * workRateSquareMeters) / site.Duration;
                                site[cardRegion.AdjustmentIndex] = 100.00;
                                cardRegion.MoistureStats.Increment(100, workRateSquareMeters);
                            }
                            else
                            {
                                harvestedCropFlow = ((GetCottonBaleAmount(feature) ?? 0) * 500 * conversionAreaAdjustment * workRateSquareMeters) / site.Duration; // assume 500 Lbs per bale times conversion
                            }
                        }
                        else
                        {
                            harvestedCropFlow = 0;
                        }

                        // Features merged into one site add their flows together, and a site with
                        // no flow yet counts as 0.
                        site[cardRegion.FlowIndex] = Convert.ToDouble((site[cardRegion.FlowIndex] ?? 0)) + harvestedCropFlow;
                        // The weight added here is the feature's area in cm². UpdateOpRegionTotals
                        // converts the sum of these weights into acres.
                        cardRegion.FlowStats.Increment(harvestedCropFlow, workRateSquareMeters);

                        // Set Common Site properties
                        site.Engaged = true;
                        site.Mappable = cardRegion.DetermineMappableState(site);

                        SetPass(site, true, cardRegion);

                        cardRegion.SetLastProperties(site);
                    }

                    // Flushes the last region, which no later variety, machine or gap change would
                    // flush.
                    UpdateOpRegionTotals(cardRegion);
                }
                catch (Exception ex)
                {
                    _logger.Error($"Error reading Deere Field Operations Harvest data: {ex.Message}", ex);
                }

                return result;
            }
        }

        /// <summary>
        /// Starts a new site when the timestamp changes. Otherwise the feature's centroid is
        /// unioned into the current site, and for harvest its width is added: three sections of 240
        /// cm at one timestamp give one site 720 cm wide. A new site sets the position of the
        /// previous site from its merged geometry.
        /// </summary>
        protected void CreateOrUpdateSite(ref mpnFCDSites.FCDSite site, ref DateTime previousTime, ref mpnGeometry siteGeometry, mpnOpRegionRow opRegion, Feature feature, int featureIndex, int featureCount, double machineWidthInCM, bool isHarvest)
        {
            DateTime currentTimestamp = GetTimestamp(feature);
            if (currentTimestamp != previousTime)
            {
                if (site != null && siteGeometry != null)
                {
                    site.Longitude = siteGeometry.Centroid.X;
                    site.Latitude = siteGeometry.Centroid.Y;
                }

                site = opRegion.FCD.NewSite();
                // UTC is stored as seconds since UnixEpochDate, so a timestamp 90 s after it is
                // stored as 90.
                TimeSpan ts = currentTimestamp.Subtract(UnixEpochDate);
                double ut = ts.TotalSeconds;
                site.UTC = ut;

                if (opRegion.SafeStartTime > currentTimestamp)
                {
                    opRegion.StartTime = currentTimestamp;
                }

                if (opRegion.SafeEndTime < currentTimestamp)
                {
                    opRegion.EndTime = currentTimestamp;
                }

                // Duration is the gap to the previous timestamp: 12:00:03 after 12:00:01 gives 2
                // s. The first site, or a zero gap, gets 1 s, so later flow divisions never divide
                // by zero.
                double duration = 1;
                if (previousTime != DateTime.MinValue)
                {
                    duration = (currentTimestamp - previousTime).TotalSeconds;
                }
                if (duration == 0)
                {
                    duration = 1;
                }

                previousTime = currentTimestamp;

                site.Duration = duration;
                site.Heading = GetHeading(feature);
                site.Distance = GetDistance(feature) * _distanceConversion;
                site.Elevation = GetElevation(feature) * _elevationConversion;
                if (isHarvest)
                {
                    site.Width = GetWidth(feature) * _widthConversion; // convert widths from inches to Centimeters
                }
                else
                {
                    site.Width = machineWidthInCM;
                }

                // Only the centroid is kept, and later features at the same timestamp are unioned
                // into it.
                siteGeometry = feature.Geometry.Centroid;
            }
            else
            {
                var geometry = feature.Geometry.Centroid;
                siteGeometry = siteGeometry.Union(geometry, true);
                if (isHarvest)
                {
                    site.Width += GetWidth(feature) * _widthConversion; // convert widths from inches to Centimeters
                }
            }

            // The last feature sets the final site's position, since no later timestamp change
            // will.
            if (featureIndex == featureCount - 1)
            {
                site.Longitude = siteGeometry.Centroid.X;
                site.Latitude = siteGeometry.Centroid.Y;
            }
        }

        /// <summary>
        /// FlowStats.Weight is the summed worked area in cm². For example, 40,468,564 cm² becomes 1
        /// acre. The rate is computed only when acres are positive, which avoids dividing by zero.
        /// ProductUses[0] must already exist for the region.
        /// </summary>
        private static void UpdateOpRegionTotals(mpnCardRegion region)
        {
            var opRegion = region.OpRegionRow;
            opRegion.Acres = mpnUOMConverter.ConvertUnits(region.FlowStats.Weight, mpnUnits.CENTIMETER_SQUARED, mpnUnits.ACRE);
            // Falls back to DateTimeOffset.MinValue when the region has no start time.
            opRegion.DateCreated = opRegion.StartTime ?? DateTimeOffset.MinValue;

            var moistureValue = region.GetSensorValue(region.AdjustmentIndex);
            moistureValue.Value = region.MoistureStats.WeightedAverage;
            moistureValue.SrcValue = region.MoistureStats.WeightedAverage;

            var flowValue = region.GetSensorValue(region.FlowIndex);
            flowValue.Value = region.FlowStats.WeightedAverage;
            flowValue.SrcValue = region.FlowStats.WeightedAverage;

            var productUse = opRegion.ProductUses[0];
            productUse.SrcQuantity = region.FlowStats.Sum;
            productUse.Acres = mpnUOMConverter.ConvertUnits(region.FlowStats.Weight, mpnUnits.CENTIMETER_SQUARED, mpnUnits.ACRE);
            productUse.SrcArea = region.FlowStats.Weight;
            productUse.SrcAreaUnit = mpnUnits.CENTIMETER_SQUARED.ToString();
            if (productUse.Acres > 0)
            {
                var rate = productUse.SrcQuantity / productUse.Acres;
                productUse.SrcRate = rate;
            }
        }

        /// <summary>
        /// Records the variety, crop, grower, farm and field as task properties. It also fills the
        /// op region's source fields and builds the machine use hierarchy from the given machine.
        /// </summary>
        protected void PopulateOpRegion(mpnCardRegion region, mpnCardMachine machine, string varietyName)
        {
            region.AddTaskPropertyUse("Load", varietyName);
            region.AddTaskPropertyUse("LoadVar", varietyName, true);
            region.AddTaskPropertyUse("Commodity", Crop.IsNotNullOrEmpty() ? Crop : "Unknown Crop"); // Some files have no Crop recorded.  Set a default name
            region.AddTaskPropertyUse("Crop", Crop.IsNotNullOrEmpty() ? Crop : "Unknown Crop"); // Some files have no Crop recorded.  Set a default name
            region.AddTaskPropertyUse("Grower", MetaData.ClientName);
            region.AddTaskPropertyUse("Farm", MetaData.FarmName);
            region.AddTaskPropertyUse("Field", MetaData.FieldName);

            var opRegion = region.OpRegionRow;
            opRegion.Name = string.Empty;
            opRegion.Acres = 0;
            opRegion.SrcName = region.OpRegionRow.Name;
            opRegion.MonitorBrand = "Deere";
            opRegion.MonitorModel = "Field Operations API";
            opRegion.CardManagerRef = CardReader.CardManager.Key;
            opRegion.SrcCropName = Crop;
            opRegion.DatePosted = DateTime.Now;
            int outCropYear = 0;
            // SrcCropYear is set only when Season parses as an integer, and otherwise stays
            // unchanged.
            if (int.TryParse(Season, out outCropYear))
            {
                opRegion.SrcCropYear = outCropYear;
            }
            region.PopulateMachineUseHierarchy(machine);
        }
    }
}
