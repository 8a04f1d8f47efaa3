/*
 * Reads an application shapefile and turns its features into operation-region records.
 * ReadAsApplied can sort features by machine, timestamp and section, then groups them into sites
 * with DfoSite.GetSites. It switches machine whenever the running site count reaches the next
 * machine's starting site index. Each site becomes one FCD site through AddFcdSite, and each
 * feature's rate or depth columns feed sensor values and area-weighted statistics. A region is
 * closed by merging its pending empty statistics and then calling PopulateOpRegion, the
 * product-precedence update and UpdateOpRegionTotals in that order, both on a machine change after
 * the first and once after the last site.
 */
using TorraNor.LandeFen.CardManager;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Enumerations;
using TorraNor.FieldOps.FCD;
using TorraNor.Geometry;
using TorraNor.Utilities;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.UOM;
using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Lanvolio.Shapefile.Net;
using System.Linq;
using TorraNor.Utilities.UI;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    using Shapefile = Lanvolio.Shapefile.Net.Shapefile;

    public class FieldOpAppFile : FieldOperationsCardFile
    {
        // Constructor for file of XmlFileType
        public FieldOpAppFile(string key, FileInfo fileInfo, DateTime time, string cropName, FieldOpMetadata metadata, mpnCardReader reader)
            : base(key, fileInfo, time, cropName, metadata, reader)
        {
            FileType = FieldOperationsFileType.Application;
        }

        /// <summary>
        /// Returns the callback's Continue flag as read before processing. An empty shapefile
        /// returns early with a warning, and a missing variety/product/implement column throws out
        /// of the method. Any exception inside the try block is logged and swallowed, so a region
        /// may be left partly filled.
        /// </summary>
        internal bool ReadAsApplied(ImpnCallback cb, mpnFieldOpRow fieldOp, mpnCardRegions regions)
        {
            string filePath = FullPath;

            var shpOptions = new Shapefile.Options();
            // Column lookups by name ignore letter case, so names such as VarietyColumn match
            // however the file spells them.
            shpOptions.CaseInsensitive = true;

            using (Shapefile data = new Shapefile(filePath, null, null, shpOptions))
            {
                // Print out the number of polygon features in the Shapefile
                _logger.Debug("Loaded feature set");
                _logger.Debug($"{data.Count:#,##0} features to process");
                if (data.Any() == false)
                {
                    _logger.Warn($"Shapefile has no features: {FullPath}");
                    return cb.Continue;
                }

                // GetSites only groups consecutive features with equal time and machine. Sorting
                // by the tuple (machine, timestamp, section) makes those features adjacent.
                // Without a machine ID column the file order is kept.
                if (data.Attributes.Contains(MachineIDColumn))
                {
                    int counter = data.Count;
                    // Shapefile is sorted by polygon order. We want to sort by time order
                    data.Sort(f =>
                    {
                        // The counter drops once for each key computed, so it reaches zero, and
                        // logs, after data.Count key computations.
                        if (--counter == 0) _logger.Debug("Loaded all sort keys");
                        return (
                            GetMachine(f),
                            GetTimestamp(f),
                            GetSection(f));
                    }, false);
                    _logger.Debug("Done sorting");
                }
                // The flag is captured here, so the method's result does not depend on anything
                // that happens during processing.
                bool bContinue = cb.Continue;

                // The crop ID is derived only when it is still unset, from the first feature's
                // crop attribute, with 0 as the fallback.
                if (CropID == 0 && data.Count > 0)
                {
                    CropID = GetCrop(data[0]).TryParse(0);
                }

                string colName;
                // The column is chosen in this order: variety, then "Product", then implement. The
                // chosen name is used for every feature's substance lookup below.
                if (data.Attributes.Contains(VarietyColumn))
                    colName = VarietyColumn;
                else if (data.Attributes.Contains("Product"))
                    colName = "Product";
                else if (data.Attributes.Contains(ImplementColumn))
                    colName = ImplementColumn;
                else throw new InvalidDataException("Dataset does not have a variety/product/implement column");
                try
                {
                    // If we're getting implement names, we must've read the MetaData.xml specifying products
                    // are sections. We'll need to use the MetaData stuff in order to resolve the products
                    ProductLookup lookup;
                    // Variety names resolve against the crop alone. Product or implement names
                    // need the metadata-based lookup.
                    if (colName == VarietyColumn)
                    {
                        lookup = new ProductLookup(Crop);
                    }
                    else
                    {
                        lookup = FieldOpResourceFactory.GetProductLookup(Crop, MetaData);
                    }

                    // Set up the machines
                    var machines = FieldOpMachineData.GetMachines(MetaData, data)
                      .Select(m => new { StartingSiteIndex = m.StartingSiteIndex, SectionSet = m.SectionSet, Machine = FieldOpResourceFactory.GetApplicationMachine(m) })
                      .ToList();

                    string currentSubstance = null;
                    mpnCardRegion region = null;
                    mpnCardMachine currentMachine = null;
                    SectionSet sectionSet = null;
                    DfoSite previousSite = null;
                    // The index starts at -1 and nextMachine at 0, so the first site (num == 0)
                    // switches to machine 0 and opens the first region. Example: machines starting
                    // at sites 0 and 120: site 0 picks machine 0 and sets nextMachine to 120; site
                    // 120 closes that region, picks machine 1 and sets nextMachine to
                    // int.MaxValue. An empty machine list throws at the first site, and the catch
                    // logs it.
                    int currentMachineIndex = -1;
                    int nextMachine = 0;
                    mpnOpRegionRow opRegion = null;
                    double area = 0;
                    int num = 0;
                    // One site is all shape features (one for each section, if present) per time stamp
                    var watch = Stopwatch.StartNew();
                    var lastShownIndex = 0;
                    // Holds area counted with a zero value for features whose column is missing,
                    // keyed by sensor and type. It is merged into the region statistics only when
                    // the machine's region is closed.
                    var emptyStats = new Dictionary<(mpnCardSensor sensor, mpnSensorType type), mpnStats>();
                    foreach (DfoSite site in DfoSite.GetSites(data))
                    {
                        // Progress is the index of the site's last feature as a percentage.
                        // Example: index 499 of 1000 features gives 49. It is logged only when the
                        // percentage has risen and at least 20 seconds have passed since the last
                        // log.
                        int shownIndex = site.Features[site.Features.Count - 1].Index * 100 / data.Count;
                        if (shownIndex > lastShownIndex && watch.Elapsed.TotalSeconds >= 20)
                        {
                            _logger.Debug($"{shownIndex}% processed");
                            lastShownIndex = shownIndex;
                            watch.Restart();
                        }
                        if (num == nextMachine)
                        {
                            var lastMachine = currentMachine;
                            currentMachine = machines[++currentMachineIndex].Machine;
                            sectionSet = machines[currentMachineIndex].SectionSet;
                            nextMachine = currentMachineIndex + 1 < machines.Count ? machines[currentMachineIndex + 1].StartingSiteIndex : int.MaxValue;
                            // The region is null only on the first switch. Otherwise the previous
                            // machine's region is closed: its empty statistics are merged and
                            // cleared before the region is populated and totalled.
                            if (region != null)
                            {
                                foreach (var lastValue in lastMachine.AllSensorValues)
                                {
                                    if (emptyStats.TryGetValue((lastValue.Sensor, lastValue.Type), out mpnStats lastStats))
                                        region.StatsCollection[region.GetSensorValue(lastValue).FCDIndex].Increment(lastStats);
                                }
                                emptyStats.Clear();
                                PopulateOpRegion(region, lastMachine);
                                region.UpdateAsAppliedFieldOpByProductPrecedence(lastMachine.Products, fieldOp);
                                UpdateOpRegionTotals(region, lastMachine, area);
                            }
                            region = regions.GetRegion(Task, 0, Task, null);
                            opRegion = region.OpRegionRow;
                            var fcd = region.FCDSites;
                        }
                        ++num;

                        // The FCD site is built before the features are visited, because each
                        // feature's area uses fcdSite.Distance.
                        var fcdSite = AddFcdSite(opRegion, site, previousSite, currentMachine, sectionSet, false);

                        foreach (var feature in site.Features)
                        {
                            var substance = feature[colName].ToString();
                            if (substance != currentSubstance)
                            {
                                var product = lookup[substance];
                                currentSubstance = substance;
                            }
                            // Feature coverage is the converted width times the site's converted
                            // distance. It weights the statistics and adds to the running area,
                            // which UpdateOpRegionTotals converts from square centimetres to
                            // acres.
                            double widthInFeet = GetWidth(feature) * _widthConversion;
                            double componentAreaInCM = widthInFeet * fcdSite.Distance;
                            var section = GetSection(feature);
                            // The sensor is resolved from the current machine, the feature's
                            // section in this machine's section set, and the product found for the
                            // substance.
                            var sensor = FieldOpResourceFactory.GetSensor(currentMachine, sectionSet[section], lookup[substance]);
                            string appliedDepth, targetDepth, controlDepth;
                            // Tillage reads the depth columns and other operations read the rate
                            // columns. Both feed the same three sensor types.
                            if (MetaData.Operation == "Tillage")
                            {
                                appliedDepth = AppliedDepthColumn;
                                targetDepth = TargetDepthColumn;
                                controlDepth = ControlDepthColumn;
                            }
                            else
                            {
                                appliedDepth = AppliedRateColumn;
                                targetDepth = TargetRateColumn;
                                controlDepth = ControlRateColumn;
                            }
                            UpdateSensor(mpnSensorType.ApplicationRate, appliedDepth);
                            UpdateSensor(mpnSensorType.TargetApplicationRate, targetDepth);
                            UpdateSensor(mpnSensorType.ControlRate, controlDepth);
                            region.SetComponentUseEngaged(region.GetComponentUse(sensor.Component), fcdSite, true);
                            // Add this area, and we'll add a product use row for this product separately
                            area += componentAreaInCM;

                            // Populate the sensor with the value of the given column (Application, Target, Control),
                            // or collect an empty statistic when the value is missing
                            void UpdateSensor(mpnSensorType sensorType, string featureColumn)
                            {
                                // When the value converts, the sensor value for this type is
                                // reused or created under the column name. The value is then
                                // stored at its FCD index and added to the statistics, weighted by
                                // the feature's area.
                                if (TryConvertDouble(feature[featureColumn], out double value))
                                {
                                    var sensorValue = sensor.SensorValues?.TryGetValue(sensorType)
                                        ?? sensor.AddSensorValue(featureColumn, sensorType);
                                    int index = region.GetSensorValue(sensorValue).FCDIndex;
                                    fcdSite[index] = value;
                                    region.StatsCollection[index].Increment(value, componentAreaInCM);
                                }
                                else
                                {
                                    // A missing or unconvertible value still adds the feature's
                                    // area, with value 0, to the empty statistic for this sensor
                                    // and type.
                                    if (!emptyStats.TryGetValue((sensor, sensorType), out mpnStats stats))
                                    {
                                        emptyStats.Add((sensor, sensorType), stats = new mpnStats());
                                    }
                                    stats.Increment(0, componentAreaInCM);
                                }
                            }
                        }
                        // FCDSite Rows considered by default not engaged.
                        fcdSite.Engaged = true;
                        fcdSite.Mappable = region.DetermineMappableState(fcdSite);

                        SetPass(fcdSite, true, region);
                        region.SetLastProperties(fcdSite);
                        // This site becomes the previous one, so the next site's Duration is
                        // measured from its timestamp.
                        previousSite = site;
                    }
                    // Closes the last machine's region the same way. A sensor value with no empty
                    // statistic is left as it is.
                    foreach (var value in currentMachine.AllSensorValues)
                    {
                        if (emptyStats.TryGetValue((value.Sensor, value.Type), out mpnStats stats))
                            region.StatsCollection[region.GetSensorValue(value).FCDIndex].Increment(stats);
                    }
                    PopulateOpRegion(region, currentMachine);
                    region.UpdateAsAppliedFieldOpByProductPrecedence(currentMachine.Products, fieldOp);
                    UpdateOpRegionTotals(region, currentMachine, area);
                }
                catch (Exception e)
                {
                    _logger.Error($"Error reading Deere Field Operations As-Applied data: " + e.Message, e);
                }
                return bContinue;
            }
        }
        /// <summary>
        /// Builds one FCD site for a group of features that share a timestamp and machine. Heading,
        /// distance and elevation come from the group's first feature. The position comes from the
        /// feature nearest the centre line. The region's start and end times widen to include the
        /// site.
        /// </summary>
        internal mpnFCDSites.FCDSite AddFcdSite(mpnOpRegionRow opRegion, DfoSite dfoSite, DfoSite previousSite, mpnCardMachine machine, SectionSet sections,
             bool isHarvest)
        {
            var fcdSite = opRegion.FCD.NewSite();
            // UTC is in seconds since UnixEpochDate. Example: a timestamp one day after it gives
            // 86400.
            fcdSite.UTC = dfoSite.Timestamp.Subtract(UnixEpochDate).TotalSeconds;
            // The relative duration should be zero for the first time
            if (previousSite == null)
                fcdSite.Duration = 0.0;
            else
                fcdSite.Duration = dfoSite.Timestamp.Subtract(previousSite.Timestamp).TotalSeconds;
            fcdSite.Heading = GetHeading(dfoSite.Features[0]);
            fcdSite.Distance = GetDistance(dfoSite.Features[0]) * _distanceConversion;
            fcdSite.Elevation = GetElevation(dfoSite.Features[0]) * _elevationConversion;
            // Harvest sites sum the converted widths of all their features. Other sites take the
            // machine width in metres times 100.
            if (isHarvest)
            {
                fcdSite.Width = dfoSite.Features.Sum(f => GetWidth(f)) * _widthConversion;
            }
            else
            {
                fcdSite.Width = machine.WidthInMeters * 100;
            }

            // Use the feature of the section closest to the machine's center line
            var firstFeature =
                dfoSite.Features
                .Select(f => new { feature = f, section = sections[GetSection(f)] })
                .OrderBy(x => Math.Abs(x.section.LateralOffset))
                .First();
            // The centroid is moved perpendicular to the heading (heading - 90) by the section's
            // lateral offset to estimate the machine's centre-line position.
            mpnPoint pt = Haversine.Offset(firstFeature.feature.Geometry.Centroid,
                fcdSite.Heading - 90, firstFeature.section.LateralOffset);
            fcdSite.Longitude = pt.X;
            fcdSite.Latitude = pt.Y;

            if (dfoSite.Timestamp < opRegion.SafeStartTime)
                opRegion.StartTime = dfoSite.Timestamp;
            if (dfoSite.Timestamp > opRegion.SafeEndTime)
                opRegion.EndTime = dfoSite.Timestamp;
            return fcdSite;
        }

        /// <summary>
        /// Convert an attribute value to a double
        /// </summary>
        /// <param name="o">attribute value</param>
        /// <param name="value">Returned double value</param>
        /// <returns>True if the value exists and could be converted to a double</returns>
        private static bool TryConvertDouble(object o, out double value)
        {
            // Integral and floating types widen to double, and strings go through
            // ParseExtensions.TryParse. A single digit character maps to its digit, so '7' gives
            // 7. Null, decimal and any other type return false with value 0.
            switch (o)
            {
                case double d: value = d; return true;
                case float f: value = f; return true;
                case ulong ul: value = ul; return true;
                case long l: value = l; return true;
                case uint u: value = u; return true;
                case int i: value = i; return true;
                case ushort us: value = us; return true;
                case short s: value = s; return true;
                case byte b: value = b; return true;
                case sbyte sb: value = sb; return true;
                case string str: return ParseExtensions.TryParse(str, out value);
                case char c when (c >= '0' && c <= '9'): value = c - '0'; return true;
                default: value = 0; return false;
            }
        }
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Populate an Operational region with data from a given machine
        /// </summary>
        /// <param name="region">Region to populate</param>
        /// <param name="machine">Source data for the region values</param>
        protected void PopulateOpRegion(mpnCardRegion region, mpnCardMachine machine)
        {
            region.SmallAreaQualifierWidth = region.SmallAreaQualifierDistance = 30.48;

            string loadedProduct;
            var uses = region.OpRegionRow.ProductUses;
            // Builds the load label from the product uses. Example: uses Corn, Soy and Wheat give
            // "Corn_Soy_etc". One use gives its own name, and none gives "Unknown".
            switch (uses.Count)
            {
                case 0: loadedProduct = "Unknown"; break;
                case 1: loadedProduct = uses[0].Name; break;
                case 2: loadedProduct = uses[0].Name + "_" + uses[1].Name; break;
                default: loadedProduct = uses[0].Name + "_" + uses[1].Name + "_etc"; break;
            }
            region.AddTaskPropertyUse("Load", loadedProduct);
            region.AddTaskPropertyUse("LoadVar", loadedProduct, true);
            region.AddTaskPropertyUse("Crop", Crop);
            region.AddTaskPropertyUse("Grower", MetaData.ClientName);
            region.AddTaskPropertyUse("Farm", MetaData.FarmName);
            region.AddTaskPropertyUse("Field", MetaData.FieldName);

            mpnOpRegionRow opRegion = region.OpRegionRow;
            opRegion.Name = string.Empty;
            opRegion.Acres = 0;
            opRegion.SrcName = region.OpRegionRow.Name;
            opRegion.MonitorBrand = "Deere";
            opRegion.MonitorModel = "Field Operations API";
            opRegion.CardManagerRef = CardReader.CardManager.Key;
            opRegion.SrcCropName = String.Empty;
            opRegion.DatePosted = DateTime.Now;

            // SrcCropYear is set only when Season parses as an integer. Otherwise it keeps its
            // current value.
            int srcCropYear = 0;
            if (int.TryParse(Season, out srcCropYear))
                opRegion.SrcCropYear = srcCropYear;


            region.PopulateMachineUseHierarchy(machine);
        }
        /// <summary>
        /// Converts the accumulated area from square centimetres to acres and sets DateCreated from
        /// StartTime, or the default DateTime when StartTime is unset. It then writes each sensor
        /// value's weighted average, or 0 when the average is NaN, and sets the product use values
        /// for each product.
        /// </summary>
        private void UpdateOpRegionTotals(mpnCardRegion region, mpnCardMachine machine, double areaCentimeters)
        {
            mpnOpRegionRow opRegion = region.OpRegionRow;
            opRegion.Acres = mpnUOMConverter.ConvertUnits(areaCentimeters, mpnUnits.UOM_CM2, mpnUnits.UOM_ACRE);
            opRegion.DateCreated = opRegion.StartTime.GetValueOrDefault();

            if (region.SensorValues != null)
            {
                foreach (int fcdIndex in region.SensorValues.Keys)
                {
                    mpnStats stats = region.StatsCollection[fcdIndex];
                    mpnSensorValueRow sensorValue = region.GetSensorValue(fcdIndex);
                    sensorValue.Value = !double.IsNaN(stats.WeightedAverage) ? stats.WeightedAverage : 0;
                    sensorValue.SrcValue = sensorValue.Value;
                }
            }

            foreach (mpnCardProduct use in machine.Products)
            {
                region.SetProductUseValues(use, machine.AreAllSectionsInline, false/*bTotalEnabled*/, mpnUnits.UOM_CM2, 1);
            }
        }
    }
}
