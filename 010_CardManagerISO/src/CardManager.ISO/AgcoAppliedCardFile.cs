/*
 * Interprets the logged rows of tasks that AppliedCardReader assigned to this class. The base
 * ReadApplicationDetails first fills each site's time, position, distance and machine width. It
 * then calls SetDataLogValuesCore, which sets guidance engagement and derives an applied width
 * from per-component width values. That width times the site's distance gives the engaged area.
 * Matching sensor values are copied into the site and the region's statistics, and the returned
 * area is summed into acres by the caller.
 */
using System.Linq;
using System.Threading.Tasks;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.ISO;
using TorraNor.LandeFen.CardManager.ISO.TaskData;
using log4net;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Enumerations;
using TorraNor.FieldOps.FCD;
using TorraNor.Utilities.Data;
using TorraNor.UOM;

namespace TorraNor.LandeFen.CardManagers.ISO
{
    // This class represents a single file (or section of a file if grouped by task) of ISO As-Applied data.
    internal class AgcoAppliedCardFile : AppliedCardFile
    {
        public AgcoAppliedCardFile(string key, System.IO.FileInfo info, TorraNor.LandeFen.CardManager.ISO.TaskData.Task task)
            : base(key, info, task)
        {
            MonitorBrand = "AGCO";
        }


        protected override TorraNor.LandeFen.CardManager.ISO.TaskData.TimeLogFormat TimeLogFormatCore
        {
            // Takes the time log format from the parent TaskData through LogCardFile rather than a
            // fixed value.
            get { return LogCardFile.GetAgcoTimeLogFormat(ISOTask.Parent); }
        }

        protected override AppData SetDataLogValuesCore(TorraNor.LandeFen.CardManager.mpnCardRegion region, TorraNor.FieldOps.FCD.mpnFCDSites.FCDSite site, LogDatum isoSite)
        {
            AppData data = new AppData();

            // guidance engagage
            var engaged = isoSite.DataValues.FirstOrDefault(val => val.ProcessDataDDI == "008D");
            // Without a DDI 008D value the site keeps its existing Engaged state, which is also
            // the default engagement for every component below.
            if (engaged != null)
            {
                site.Engaged = engaged.ProcessDataValue == 1;
            }

            double widthOfHeads = 0;
            // With any lateral offset the component widths are added up; without offsets one width
            // value stands for the whole machine.
            bool hasOffsets = region.OpRegionRow.ComponentUses.Any(item => item.OffsetLateral != 0);
            double factor = 1;
            bool hasWidth = false;
            foreach (var cu in region.OpRegionRow.ComponentUses)
            {
                // Every component use must wrap an mpnCardComponent whose source is a
                // DeviceElement; a failed cast throws, and ReadApplicationDetails logs the whole
                // time log as an error.
                var id = ((DeviceElement)((mpnCardComponent)cu.ResourceObject).SrcObject).DeviceElementId;
                var engagedComponent = site.Engaged;
                var dataValue = isoSite.DataValues.FirstOrDefault(val => val.ProcessDataDDI == "0043" && val.DeviceElementIdRef == id);
                if (dataValue != null)
                {
                    factor = UOM.mpnUOMConverter.ConvertUnits(1, dataValue.SourceUnits, mpnUnits.Cm);
                    engagedComponent = dataValue.Value > 0;
                    hasWidth = true;
                    if (hasOffsets)
                    {
                        widthOfHeads += dataValue.Value * factor;
                    }
                    else
                    {
                        // Without offsets each component that has a value overwrites the width, so
                        // the last one wins: 300 and 450 cm give 450, not 750.
                        widthOfHeads = dataValue.Value * factor;
                    }
                }
                else if (!hasOffsets)
                {
                    // A later component with no width value resets the width to the machine width
                    // already in site.Width.
                    widthOfHeads = site.Width;
                }
                region.SetComponentUseEngaged(cu, site, engagedComponent);
            }
            // Offset machines that logged no width value at all fall back to the full machine
            // width.
            if (hasOffsets && !hasWidth)
            {
                widthOfHeads = site.Width;
            }
            double engagedArea = widthOfHeads * site.Distance;

            foreach (var dlv in isoSite.DataValues)
            {
                // See if we have a sensor to match this data log value
                var sensorUse = region.OpRegionRow.SensorUses.FirstOrDefault(s => IsSensorMatch(s, dlv));
                if (sensorUse != null)
                {
                    var sensorValue = sensorUse.SensorValues[mpnSensorType.As_Applied];
                    if (ResourceFactory.IsTargetRateSensor(dlv.ProcessDataDDI))
                    {
                        sensorValue = sensorUse.SensorValues[mpnSensorType.RX];
                    }
                    site[sensorValue.FCDIndex] = dlv.Value;
                    // Passes engagedArea with each value; ReadApplicationDetails later stores the
                    // WeightedAverage of these stats as the region's sensor value.
                    region.StatsCollection[sensorValue.FCDIndex].Increment(dlv.Value, engagedArea);
                }
            }
            data.EngagedArea = engagedArea;
            return data;
        }
    }
}
