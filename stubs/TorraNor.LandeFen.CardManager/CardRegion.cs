// Stand-in for the LandeFen host: TorraNor.LandeFen.CardManager card regions, the op regions a card file reader fills site by site,
// and the card resources (components, containers, products, sensors) behind an op region's uses, and finding uses by them.
using System;
using System.Collections.Generic;
using System.Linq;
using TorraNor.FieldOps;
using TorraNor.FieldOps.FCD;
using TorraNor.FieldOps.Enumerations;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.UOM;

namespace TorraNor.LandeFen.CardManager
{
    /// <summary>The card regions of one field op, by key.</summary>
    public partial class mpnCardRegions
    {
        private readonly mpnFieldOpRow _fieldOp;
        private readonly Dictionary<string, mpnCardRegion> _regions = new Dictionary<string, mpnCardRegion>();

        public mpnCardRegions(mpnFieldOpRow fieldOp)
        {
            _fieldOp = fieldOp;
        }

        /// <summary>Drops the regions that no site was logged in, and their op regions.</summary>
        public void DeleteSparseRegions()
        {
            foreach (var pair in _regions.Where(r => r.Value.FCDSites.Count == 0).ToList())
            {
                _fieldOp.OpRegions.Remove(pair.Value.OpRegionRow);
                _regions.Remove(pair.Key);
            }
        }

        /// <summary>The region of that key, made with a new op region in the field op the first time (the index and field are not kept).</summary>
        public mpnCardRegion GetRegion(string key, int index, string taskName, object field = null)
        {
            if (!_regions.TryGetValue(key, out mpnCardRegion region))
            {
                var opRegion = new mpnOpRegionRow(key, taskName);
                _fieldOp.OpRegions.Add(opRegion);
                region = new mpnCardRegion(opRegion);
                _regions.Add(key, region);
            }
            return region;
        }
    }

    public partial class mpnCardRegion
    {
        /// <summary>What tells op regions to merge: the same grower, farm, field, field op, crop and extra text.</summary>
        public static string GetMergeSignature(TorraNor.FieldOps.mpnOpRegionRow opRegion, mpnCardField field, string fieldOpName, string extra)
        {
            return string.Join("|", field?.Grower, field?.Farm, field?.Field, fieldOpName, opRegion.SrcCropName, extra);
        }

        private const double EarthRadiusCm = 6371008.8 * 100;
        private bool _hasLastSite;

        public mpnCardRegion(mpnOpRegionRow opRegionRow)
        {
            OpRegionRow = opRegionRow;
        }

        public mpnOpRegionRow OpRegionRow { get; }
        public mpnFCDSites FCDSites => OpRegionRow.FCD;
        /// <summary>The op region's sensor values by their site column.</summary>
        public Dictionary<int, mpnSensorValueRow> SensorValues { get; } = new Dictionary<int, mpnSensorValueRow>();
        /// <summary>The running statistics of each sensor value column.</summary>
        public mpnStatsCollection StatsCollection { get; } = new mpnStatsCollection();

        /// <summary>Site column of the yield flow; -1 until the machine is set.</summary>
        public int FlowIndex { get; private set; } = -1;
        /// <summary>Site column of the flow adjustment (moisture); -1 until the machine is set.</summary>
        public int AdjustmentIndex { get; private set; } = -1;
        /// <summary>The statistics of the flow column (those of <see cref="StatsCollection"/>).</summary>
        public mpnStats FlowStats => StatsCollection[FlowIndex];
        /// <summary>The statistics of the moisture column (those of <see cref="StatsCollection"/>).</summary>
        public mpnStats MoistureStats => StatsCollection[AdjustmentIndex];

        public double MaximumGrainFlow { get; set; }
        public double MaximumGrainMoisture { get; set; }
        /// <summary>Centimeters: a narrower site is not mappable.</summary>
        public double SmallAreaQualifierWidth { get; set; }
        /// <summary>Centimeters: a shorter site is not mappable.</summary>
        public double SmallAreaQualifierDistance { get; set; }

        public double LastUTC { get; set; }
        public double LastLatitude { get; set; }
        public double LastLongitude { get; set; }
        public bool LastEngaged { get; set; }
        public int LastPass { get; set; }

        /// <summary>Adds the uses of the machine's components, containers with their products, sensors and sensor values to the op region.
        /// Values that sites were given before keep their columns.</summary>
        public void PopulateMachineUseHierarchy(mpnCardMachine machine)
        {
            foreach (mpnCardComponent component in machine.AllComponents)
                GetComponentUse(component);

            var containerUses = new Dictionary<mpnCardContainer, mpnContainerUseRow>();
            foreach (mpnCardContainer container in machine.AllContainers)
            {
                if (container.Product != null && !OpRegionRow.ProductUses.Any(p => p.Resource == container.Product))
                    OpRegionRow.ProductUses.Add(new mpnProductUseRow { Name = container.Product.Name, SrcName = container.Product.Name, Resource = container.Product });
                containerUses[container] = new mpnContainerUseRow { Name = container.Name, Resource = container };
            }

            var sensorUses = new Dictionary<mpnCardSensor, mpnSensorUseRow>();
            foreach (mpnCardSensor sensor in machine.AllComponents.SelectMany(c => c.Sensors))
            {
                var sensorUse = new mpnSensorUseRow { Name = sensor.Name, Resource = sensor, ComponentUse = GetComponentUse(sensor.Component) };
                sensorUse.MasterUse = sensor.Master != null && sensorUses.TryGetValue(sensor.Master, out mpnSensorUseRow master) ? master : null;
                sensorUse.ContainerUse = sensor.Container != null ? containerUses[sensor.Container] : null;
                sensorUses[sensor] = sensorUse;
                OpRegionRow.SensorUses.Add(sensorUse);

                foreach (mpnCardSensorValue value in sensor.SensorValues)
                {
                    mpnSensorValueRow valueRow = GetSensorValue(value);
                    sensorUse.SensorValues.Add(valueRow);
                    valueRow.SensorUse = sensorUse;

                    // A sensor that fills a container measures the flow, one that does not adjusts it; a moisture sensor is the adjustment where there is one.
                    if (sensor.Container != null && FlowIndex < 0)
                        FlowIndex = valueRow.FCDIndex;
                    else if (sensor.Container == null && (AdjustmentIndex < 0 || sensor.Classification?.Contains("Moisture") == true))
                        AdjustmentIndex = valueRow.FCDIndex;
                }
            }
        }

        /// <summary>The row of the sensor value, given the next site column the first time.</summary>
        public mpnSensorValueRow GetSensorValue(mpnCardSensorValue value)
        {
            mpnSensorValueRow row = OpRegionRow.SensorValues.FirstOrDefault(sv => sv.Resource == value);
            if (row == null)
            {
                row = new mpnSensorValueRow { Name = value.Name, SensorType = value.Type, FCDIndex = OpRegionRow.SensorValues.Count, Resource = value };
                OpRegionRow.SensorValues.Add(row);
                SensorValues[row.FCDIndex] = row;
            }
            return row;
        }

        /// <summary>The use of the component, added the first time.</summary>
        public mpnComponentUseRow GetComponentUse(mpnCardComponent component)
        {
            mpnComponentUseRow use = OpRegionRow.ComponentUses.FirstOrDefault(u => u.Resource == component);
            if (use == null)
                OpRegionRow.ComponentUses.Add(use = new mpnComponentUseRow { Name = component.Name, Width = component.Width, Resource = component, Parent = component.Parent is mpnCardComponent parent ? GetComponentUse(parent) : null });
            return use;
        }

        /// <summary>Records whether the component was working at the site.</summary>
        public void SetComponentUseEngaged(mpnComponentUseRow use, mpnFCDSites.FCDSite site, bool engaged)
        {
            if (engaged)
                site.EngagedComponents.Add(use);
            else
                site.EngagedComponents.Remove(use);
        }

        /// <summary>As the five-argument form, with factor 1; the area unit (in TorraNor.UOM's enumeration) is that of the sites (square centimeters).</summary>
        public void SetProductUseValues(mpnCardProduct product, bool allSectionsInline, bool isMix, TorraNor.UOM.mpnUnits areaUnit)
        {
            SetProductUseValues(product, allSectionsInline, isMix, mpnUnits.Custom, 1d);
        }

        /// <summary>Sets the product use's rate (the area-weighted average of its sensor, times the factor), area and quantity (the rate times
        /// the area in the area unit of the sensor's rate; in hectares where the rate is not per area).</summary>
        public void SetProductUseValues(mpnCardProduct product, bool allSectionsInline, bool isMix, mpnUnits applicationUnit, double factor)
        {
            mpnProductUseRow productUse = OpRegionRow.ProductUses.FirstOrDefault(p => p.Resource == product);
            // A section's sensor (one without values) reports through its master.
            List<mpnSensorValueRow> values = OpRegionRow.SensorUses
                .Where(s => s.ContainerUse.CardContainer()?.Product == product)
                .Select(s => s.SensorValues.Count > 0 ? s : s.MasterUse)
                .Where(s => s != null && s.MasterUse == null && s.SensorValues.Count > 0)
                .Distinct()
                .Select(s => s.SensorValues[0]).ToList();
            if (productUse == null || values.Count == 0)
                return;
            var stats = new mpnStats();
            foreach (mpnSensorValueRow value in values)
                stats.Increment(StatsCollection[value.FCDIndex]);
            productUse.SrcRate = stats.WeightedAverage * factor;
            productUse.SrcArea = mpnUOMConverter.ConvertUnits(stats.Weight, mpnUnits.SquareCentimeters, mpnUnits.Hectares);
            productUse.SrcAreaUnit = "ha";
            mpnUnits rateArea = mpnUOM.GetUOM(((mpnCardSensorValue)values[0].Resource).Sensor.Unit).Denominator;
            productUse.SrcQuantity = productUse.SrcRate * mpnUOMConverter.ConvertUnits(stats.Weight, mpnUnits.SquareCentimeters, mpnUOMConverter.GetDimensionName(rateArea) == "area" ? rateArea : mpnUnits.Hectares);
            productUse.Acres = mpnUOMConverter.ConvertUnits(stats.Weight, mpnUnits.SquareCentimeters, mpnUnits.Acres);
        }

        /// <summary>A field op that applied seed is a planting.</summary>
        public void UpdateAsAppliedFieldOpByProductPrecedence(IEnumerable<mpnCardProduct> products, mpnFieldOpRow fieldOp)
        {
            if (products.Any(p => p.Type == mpnProductType.Seed))
                fieldOp.Task = new mpnFieldOpTask(fieldOp.Task.FCD, fieldOp.Task.State, mpnTaskCategory.Planting, mpnTask.Planting);
        }

        /// <summary>Adds a mark (flag) set at the position to the op region.</summary>
        public void AddMarker(double longitude, double latitude, string note)
        {
            OpRegionRow.Markers.Add(new mpnMarkerRow { Longitude = longitude, Latitude = latitude, Note = note });
        }

        public void AddTaskPropertyUse(string name, string value, bool isLoadProperty = false)
        {
            OpRegionRow.TaskPropertyUses.Add(new mpnTaskPropertyUseRow { Name = name, Value = value, IsLoadProperty = isLoadProperty });
        }

        public mpnSensorValueRow GetSensorValue(int index)
        {
            return OpRegionRow.SensorValues.FirstOrDefault(sv => sv.FCDIndex == index);
        }

        /// <summary>Heading in degrees from the last site to the position.</summary>
        public double GetHeadingFromPreviousSite(double latitude, double longitude)
        {
            if (!_hasLastSite)
                return 0d;
            double lat1 = ToRadians(LastLatitude), lat2 = ToRadians(latitude);
            double dLon = ToRadians(longitude - LastLongitude);
            return (Math.Atan2(Math.Sin(dLon) * Math.Cos(lat2), Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(dLon)) * 180 / Math.PI + 360) % 360;
        }

        /// <summary>Heading in degrees from the last site to the newest one.</summary>
        public double GetHeadingFromPreviousSite()
        {
            if (FCDSites.Count == 0)
                return 0d;
            mpnFCDSites.FCDSite site = FCDSites[FCDSites.Count - 1];
            return GetHeadingFromPreviousSite(site.Latitude, site.Longitude);
        }

        /// <summary>Great-circle distance in centimeters from the last site.</summary>
        public double GetDistanceFromPreviousSite(double latitude, double longitude)
        {
            if (!_hasLastSite)
                return 0d;
            double dLat = ToRadians(latitude - LastLatitude), dLon = ToRadians(longitude - LastLongitude);
            double a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(ToRadians(LastLatitude)) * Math.Cos(ToRadians(latitude)) * Math.Pow(Math.Sin(dLon / 2), 2);
            return 2 * EarthRadiusCm * Math.Asin(Math.Min(1d, Math.Sqrt(a)));
        }

        /// <summary>A site is mappable when it is engaged, is not too small and its flow and moisture are within the maximums;
        /// the card file's ResetFCDMappableState then leaves out the sites without a position.</summary>
        public bool DetermineMappableState(mpnFCDSites.FCDSite site)
        {
            if (!site.Engaged || site.Width < SmallAreaQualifierWidth || site.Distance < SmallAreaQualifierDistance)
                return false;
            if (MaximumGrainFlow > 0 && FlowIndex >= 0 && site[FlowIndex] > MaximumGrainFlow)
                return false;
            if (MaximumGrainMoisture > 0 && AdjustmentIndex >= 0 && site[AdjustmentIndex] > MaximumGrainMoisture)
                return false;
            return true;
        }

        /// <summary>Sites whose flow lies more than three standard deviations from the engaged sites' mean flow are not mappable.</summary>
        public void PerformStatisticalFiltering(object options)
        {
            List<double> flows = FCDSites.Where(s => s.Engaged && s[FlowIndex].HasValue).Select(s => s[FlowIndex].Value).ToList();
            if (flows.Count < 2)
                return;
            double mean = flows.Average();
            double deviation = Math.Sqrt(flows.Sum(f => (f - mean) * (f - mean)) / flows.Count);
            foreach (mpnFCDSites.FCDSite site in FCDSites.Where(s => s[FlowIndex].HasValue && Math.Abs(s[FlowIndex].Value - mean) > 3 * deviation))
                site.Mappable = false;
        }

        public void SetLastProperties(mpnFCDSites.FCDSite site)
        {
            _hasLastSite = true;
            LastUTC = site.UTC;
            LastLatitude = site.Latitude;
            LastLongitude = site.Longitude;
            LastEngaged = site.Engaged;
            LastPass = site.Pass;
        }

        private static double ToRadians(double degrees)
        {
            return degrees * Math.PI / 180;
        }
    }

    /// <summary>The running statistics of each site column; a column's are made when first asked for.</summary>
    public class mpnStatsCollection : Dictionary<int, mpnStats>
    {
        public new mpnStats this[int index]
        {
            get
            {
                if (!TryGetValue(index, out mpnStats stats))
                    Add(index, stats = new mpnStats());
                return stats;
            }
        }
    }

    /// <summary>The card resources behind an op region's uses, and finding uses by them.</summary>
    public static class mpnCardUseExtensions
    {
        public static mpnCardProduct CardProduct(this mpnProductUseRow use)
        {
            return use?.Resource as mpnCardProduct;
        }

        public static mpnCardContainer CardContainer(this mpnContainerUseRow use)
        {
            return use?.Resource as mpnCardContainer;
        }

        public static mpnCardComponent CardComponent(this mpnComponentUseRow use)
        {
            return use?.Resource as mpnCardComponent;
        }

        public static mpnCardSensorValue CardSensorValue(this mpnSensorValueRow row)
        {
            return row?.Resource as mpnCardSensorValue;
        }

        public static mpnCardSensor CardSensor(this mpnSensorUseRow use)
        {
            return use?.Resource as mpnCardSensor;
        }

        /// <summary>The use of the first sensor that matches.</summary>
        public static mpnSensorUseRow FindByResource(this List<mpnSensorUseRow> uses, Func<mpnCardSensor, bool> match)
        {
            return uses.FirstOrDefault(u => u.Resource is mpnCardSensor sensor && match(sensor));
        }

        /// <summary>The use of the first component that matches.</summary>
        public static mpnComponentUseRow FindByResource(this List<mpnComponentUseRow> uses, Func<mpnCardComponent, bool> match)
        {
            return uses.FirstOrDefault(u => u.Resource is mpnCardComponent component && match(component));
        }

        /// <summary>The use of the first product that matches.</summary>
        public static mpnProductUseRow FindByResource(this List<mpnProductUseRow> uses, Func<mpnCardProduct, bool> match)
        {
            return uses.FirstOrDefault(u => u.Resource is mpnCardProduct product && match(product));
        }

        /// <summary>The uses of the products that match.</summary>
        public static IEnumerable<mpnProductUseRow> AllByResource(this List<mpnProductUseRow> uses, Func<mpnCardProduct, bool> match)
        {
            return uses.Where(u => u.Resource is mpnCardProduct product && match(product)).ToList();
        }
    }
}
