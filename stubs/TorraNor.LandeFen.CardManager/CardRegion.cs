// Stand-in for the LandeFen host: TorraNor.LandeFen.CardManager card regions, the op regions a card file reader fills site by site.
using System;
using System.Collections.Generic;
using System.Linq;
using TorraNor.FieldOps;
using TorraNor.FieldOps.FCD;
using TorraNor.Utilities.Data;

namespace TorraNor.LandeFen.CardManager
{
    /// <summary>The card regions of one field op, by key.</summary>
    public class mpnCardRegions
    {
        private readonly mpnFieldOpRow _fieldOp;
        private readonly Dictionary<string, mpnCardRegion> _regions = new Dictionary<string, mpnCardRegion>();

        public mpnCardRegions(mpnFieldOpRow fieldOp)
        {
            _fieldOp = fieldOp;
        }

        /// <summary>The region of that key, made with a new op region in the field op the first time.</summary>
        public mpnCardRegion GetRegion(string key, int index, string taskName, object field)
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

    public class mpnCardRegion
    {
        private const double EarthRadiusCm = 6371008.8 * 100;
        private bool _hasLastSite;

        public mpnCardRegion(mpnOpRegionRow opRegionRow)
        {
            OpRegionRow = opRegionRow;
        }

        public mpnOpRegionRow OpRegionRow { get; }
        public mpnFCDSites FCDSites => OpRegionRow.FCD;

        /// <summary>Site column of the yield flow; -1 until the machine is set.</summary>
        public int FlowIndex { get; private set; } = -1;
        /// <summary>Site column of the flow adjustment (moisture); -1 until the machine is set.</summary>
        public int AdjustmentIndex { get; private set; } = -1;
        public mpnStats FlowStats { get; } = new mpnStats();
        public mpnStats MoistureStats { get; } = new mpnStats();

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

        /// <summary>Adds the uses of the machine's components, products and sensor values to the op region.</summary>
        public void PopulateMachineUseHierarchy(mpnCardMachine machine)
        {
            foreach (mpnCardComponent component in machine.Components)
                OpRegionRow.ComponentUses.Add(new mpnComponentUseRow { Name = component.Name });

            foreach (mpnCardContainer container in machine.Containers)
                OpRegionRow.ProductUses.Add(new mpnProductUseRow { Name = container.Product.Name, SrcName = container.Product.Name });

            foreach (mpnCardSensor sensor in machine.Components.SelectMany(c => c.Sensors))
            {
                foreach (mpnCardSensorValue value in sensor.Values)
                {
                    int index = OpRegionRow.SensorValues.Count;
                    OpRegionRow.SensorValues.Add(new mpnSensorValueRow { Name = value.Name, SensorType = value.SensorType, FCDIndex = index });

                    // A sensor that fills a container measures the flow, one that does not adjusts it.
                    if (sensor.Container != null && FlowIndex < 0)
                        FlowIndex = index;
                    else if (sensor.Container == null && AdjustmentIndex < 0)
                        AdjustmentIndex = index;
                }
            }
        }

        public void AddTaskPropertyUse(string name, string value, bool isLoadProperty)
        {
            OpRegionRow.TaskPropertyUses.Add(new mpnTaskPropertyUseRow { Name = name, Value = value, IsLoadProperty = isLoadProperty });
        }

        public mpnSensorValueRow GetSensorValue(int index)
        {
            return OpRegionRow.SensorValues.FirstOrDefault(sv => sv.FCDIndex == index);
        }

        /// <summary>Heading in degrees from the last site to the newest one.</summary>
        public double GetHeadingFromPreviousSite()
        {
            if (!_hasLastSite || FCDSites.Count == 0)
                return 0d;
            mpnFCDSites.FCDSite site = FCDSites[FCDSites.Count - 1];
            double lat1 = ToRadians(LastLatitude), lat2 = ToRadians(site.Latitude);
            double dLon = ToRadians(site.Longitude - LastLongitude);
            double y = Math.Sin(dLon) * Math.Cos(lat2);
            double x = Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(dLon);
            return (Math.Atan2(y, x) * 180 / Math.PI + 360) % 360;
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

        /// <summary>A site is mappable when it has a position, is engaged, is not too small and its flow and moisture are within the maximums.</summary>
        public bool DetermineMappableState(mpnFCDSites.FCDSite site)
        {
            if (site.Latitude == 0 && site.Longitude == 0)
                return false;
            if (!site.Engaged || site.Width < SmallAreaQualifierWidth || site.Distance < SmallAreaQualifierDistance)
                return false;
            if (MaximumGrainFlow > 0 && FlowIndex >= 0 && site[FlowIndex] > MaximumGrainFlow)
                return false;
            if (MaximumGrainMoisture > 0 && AdjustmentIndex >= 0 && site[AdjustmentIndex] > MaximumGrainMoisture)
                return false;
            return true;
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
}
