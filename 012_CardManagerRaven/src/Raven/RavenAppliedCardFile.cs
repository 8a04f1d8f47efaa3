/*
 * Turns a Raven as-applied file into field-operation regions. For each region of the parsed file,
 * it builds the region's products and machine, then adds one site per logged row of each implement
 * segment: time, position, distance, engaged width and the rates of sensors fed from rate columns.
 * The area-weighted statistics gathered per site then give each sensor its value and each product
 * use its rate, area and quantity. ReadAsApplied drives ReadApplicationDetails region by region
 * and stops when the callback asks. Regions left sparse are deleted only after every region has
 * been read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net;
using TorraNor.FieldOps;
using TorraNor.FieldOps.FCD;
using TorraNor.LandeFen.CardManager;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.UI;
using TorraNor.Utilities.UOM;

namespace TorraNor.LandeFen.CardManagers.Raven
{
    /// <summary>A Raven application data file: each region's rows become sites of the machine that the ResourceFactory
    /// builds from the region's implements, sections and products; the sensor values are the DDI columns they name.</summary>
    internal class RavenAppliedCardFile : BaseCardFile
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public RavenAppliedCardFile(string key, FileInfo fileInfo, DirectoryInfo directoryInfo, mpnCardReader reader)
            : base(key, fileInfo, directoryInfo, reader)
        { }

        #region Methods
        /// <summary>
        /// Returns false as soon as the callback cancels, with the regions read so far left in
        /// cardRegions and not pruned. Otherwise it returns true after the sparse regions are
        /// removed. The fileIndex argument is not used here.
        /// </summary>
        internal bool ReadAsApplied(ImpnCallback cb, int fileIndex, mpnFieldOpRow fieldOp)
        {
            mpnCardRegions cardRegions = new mpnCardRegions(fieldOp);
            foreach (AvpRegion avpRegion in AvpFile.Regions)
            {
                if (!cb.Continue)
                {
                    return false;
                }
                ReadApplicationDetails(avpRegion, cardRegions);
            }
            cardRegions.DeleteSparseRegions();
            return true;
        }

        internal void ReadApplicationDetails(AvpRegion avpRegion, mpnCardRegions cardRegions)
        {
            mpnCardField field = mpnCardFile.CreateField(AvpFile.GrowerName, AvpFile.FarmName, AvpFile.FieldName);
            mpnCardProducts products = ResourceFactory.GetCardProducts(avpRegion);
            mpnCardMachine machine = ResourceFactory.GetApplicationMachine(AvpFile, avpRegion, products);
            mpnCardRegion region = cardRegions.GetRegion(avpRegion.SegmentID, 1, Task, field);
            mpnOpRegionRow opRegionRow = region.OpRegionRow;
            opRegionRow.Name = $"{Task} {avpRegion.SegmentID}";
            opRegionRow.SrcName = opRegionRow.Name;
            opRegionRow.MonitorBrand = "Raven";
            opRegionRow.MonitorModel = "";
            opRegionRow.CardManagerRef = CardReader.CardManager.Key;
            opRegionRow.DatePosted = DateTime.Now;
            region.PopulateMachineUseHierarchy(machine);
            region.AddTaskPropertyUse("Grower", AvpFile.GrowerName, true);
            region.AddTaskPropertyUse("Farm", AvpFile.FarmName, true);
            region.AddTaskPropertyUse("Field", AvpFile.FieldName, true);

            double area = 0;
            foreach (ImplementSegment implSeg in avpRegion.ImplementSegments)
            {
                // Only sensor values whose component belongs to this implement, directly or
                // through one of its sections, and whose tag names a rate column are filled at
                // each site.
                List<mpnSensorValueRow> values = opRegionRow.SensorValues
                    .Where(v => GetImplement(((mpnCardSensorValue)v.Resource).Sensor.Component) == implSeg.Implement
                        && (((mpnCardSensorValue)v.Resource).Tag as RavenAppliedSensorData)?.RateColumnIndex != null).ToList();
                // DateTime.MinValue marks "no previous row". The first site therefore gets a
                // duration of 1 second, and each later site gets the seconds since the previous
                // row: rows at 10:00:00 and 10:00:02 give 2.
                DateTime lastTime = DateTime.MinValue;
                foreach (TabFileRow row in implSeg.Implement.GetSitesForRegion(avpRegion.SegmentID))
                {
                    mpnFCDSites.FCDSite site = region.FCDSites.NewSite();
                    DateTime timeStamp = row.Timestamp;
                    site.UTC = timeStamp.Subtract(UnixEpochDate).TotalSeconds;
                    site.Duration = lastTime == DateTime.MinValue ? 1 : (timeStamp - lastTime).TotalSeconds;
                    lastTime = timeStamp;
                    site.Latitude = row.Latitude;
                    site.Longitude = row.Longitude;
                    site.Elevation = mpnUOMConverter.ConvertUnits(row.Elevation, "m", "cm");
                    site.Heading = row.Heading;
                    // Distance is speed times duration, taken in metres and stored in centimetres:
                    // 2.5 × 2 s = 5 m, stored as 500 cm.
                    site.Distance = mpnUOMConverter.ConvertUnits(row.Speed * site.Duration, "m", "cm");

                    double width = 0;
                    foreach (Section section in implSeg.Sections)
                    {
                        // A section with no status column always counts as engaged. Otherwise it
                        // is engaged when its status value is non-zero.
                        bool engaged = !section.Columns.Contains(ResourceFactory.StatusDDI) || row.GetRowValueAsInt(section.Columns[ResourceFactory.StatusDDI].TabIndex) != 0;
                        width += engaged ? section.Width : 0;
                        foreach (mpnCardComponent sectionComponent in machine.AllComponents.Where(c => c.SrcObject == section))
                        {
                            region.SetComponentUseEngaged(region.GetComponentUse(sectionComponent), site, engaged);
                        }
                    }
                    // Width is the sum of the engaged sections' widths. For example, three 6 m
                    // sections with one off give 12 m, stored as 1200 cm.
                    site.Width = mpnUOMConverter.ConvertUnits(width, "m", "cm");
                    site.Engaged = width > 0;
                    // Site area is width × distance in square centimetres, and zero when nothing
                    // is engaged. It weights the rate statistics, so rates logged at disengaged
                    // sites carry no weight in the averages.
                    double siteArea = site.Engaged ? site.Width * site.Distance : 0;
                    area += siteArea;

                    foreach (mpnSensorValueRow value in values)
                    {
                        double rate = row.GetRowValueAsDouble(((RavenAppliedSensorData)((mpnCardSensorValue)value.Resource).Tag).RateColumnIndex.Value);
                        site[value.FCDIndex] = rate;
                        region.StatsCollection[value.FCDIndex].Increment(rate, siteArea);
                    }
                    site.Mappable = region.DetermineMappableState(site);
                    SetPass(site, site.Engaged, region);
                    region.SetLastProperties(site);
                }
            }

            // Each sensor value becomes the area-weighted average of its per-site values.
            foreach (mpnSensorValueRow value in opRegionRow.SensorValues)
            {
                value.Value = value.SrcValue = region.StatsCollection[value.FCDIndex].WeightedAverage;
            }
            foreach (mpnProductUseRow productUse in opRegionRow.ProductUses)
            {
                // The product's rate is the actual value of the sensor that feeds it (a section's sensor reports to the implement's).
                mpnCardProduct product = productUse.CardProduct();
                // The first Actual sensor whose own container, or one of whose slaves' containers,
                // holds the product gives the rate. A product with no such sensor keeps its source
                // values untouched.
                mpnSensorValueRow rateRow = opRegionRow.SensorValues.FirstOrDefault(v => v.SensorType == mpnSensorType.Actual
                    && FeedsProduct(((mpnCardSensorValue)v.Resource).Sensor, product));
                if (rateRow == null)
                {
                    continue;
                }
                // The statistics weight is the engaged area in square centimetres, converted to
                // hectares and acres. Quantity is rate × hectares: a rate of 100 over 2.5 ha gives
                // 250.
                productUse.SrcRate = rateRow.Value * product.AppUnitFactor;
                productUse.SrcArea = mpnUOMConverter.ConvertUnits(region.StatsCollection[rateRow.FCDIndex].Weight, mpnUnits.SquareCentimeters, mpnUnits.Hectares);
                productUse.SrcAreaUnit = mpnUnits.Hectares.ToString();
                productUse.SrcQuantity = productUse.SrcRate * productUse.SrcArea;
                productUse.Acres = mpnUOMConverter.ConvertUnits(region.StatsCollection[rateRow.FCDIndex].Weight, mpnUnits.SquareCentimeters, mpnUnits.Acres);
            }
            // The operation's acreage is the engaged area summed over all implement segments of
            // this region.
            opRegionRow.Acres = mpnUOMConverter.ConvertUnits(area, mpnUnits.SquareCentimeters, mpnUnits.Acres);
            _logger.Debug($"Read {region.FCDSites.Count} sites of region {avpRegion.SegmentID} in {AvpFile.DiagnosticIdentifier}");
        }

        /// <summary>
        /// The implement comes from an implement segment or from a section's parent. Any other
        /// source object yields null.
        /// </summary>
        private static Implement GetImplement(mpnCardComponent component)
        {
            return (component.SrcObject as ImplementSegment)?.Implement ?? (component.SrcObject as Section)?.Parent;
        }

        private static bool FeedsProduct(mpnCardSensor sensor, mpnCardProduct product)
        {
            // A sensor feeds the product when its own container holds it or when any of its slave
            // sensors' containers does.
            return sensor.Container?.Product == product || sensor.SlaveSensors.Any(slave => slave.Container?.Product == product);
        }
        #endregion
    }
}
