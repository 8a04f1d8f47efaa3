/*
 * Turns one ISO task's time logs into card regions of field operation sites. ReadAsApplied builds
 * a region set and runs ReadApplicationDetails once per time log. Each run gets a region keyed by
 * the log's file name and fills its operation, machine, product and property uses the first time.
 * It then converts every logged row into a site with time, position, heading, distance, width and
 * pass data. Values carried by DDIs are left to SetDataLogValuesCore, which subclasses override;
 * their returned areas sum into acres, and sensor averages and product values are set last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorraNor.LandeFen.CardManagers;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.ISO;
using TorraNor.FieldOps;
using TorraNor.FieldOps.FCD;
using TorraNor.UOM;
using log4net;
using System.ComponentModel.Composition;
using System.Reflection;
using TorraNor.LandeFen.CardManagers.ISO;
using ISOTask = TorraNor.LandeFen.CardManager.ISO.TaskData.Task;
using TimeLog = TorraNor.LandeFen.CardManager.ISO.TaskData.TimeLog;
using DataLogValue = TorraNor.LandeFen.CardManager.ISO.TaskData.DataLogValue;

namespace TorraNor.LandeFen.CardManagers.ISO
{
    // This class represents a single file (or section of a file if grouped by task) of ISO As-Applied data.
    internal class AppliedCardFile : LogCardFile
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public AppliedCardFile(string key, System.IO.FileInfo info, ISOTask task)
            : base(key, info, task)
        {
        }

        /// <summary>
        /// Reads every time log of the task, in order, into a new region set built from fieldOp,
        /// then deletes sparse regions. The return value is cb.Continue as read on entry.
        /// </summary>
        internal bool ReadAsApplied(TorraNor.Utilities.UI.ImpnCallback cb, int fileIndex, mpnFieldOpRow fieldOp, mpnCardRegions regions)
        {
            bool result = cb.Continue;
            regions = new mpnCardRegions(fieldOp);
            var products = ResourceFactory.GetCardProducts(ISOTask.Parent);

            // Zero-based position of the time log within the task, handed on to
            // AddTaskPropertyUses.
            int taskTimeLogIndex = 0;
            foreach (var timeLog in ISOTask.TimeLogs)
            {
                ReadApplicationDetails(cb, fileIndex, fieldOp, regions, timeLog, taskTimeLogIndex, products);
                taskTimeLogIndex++;
            }
            regions.DeleteSparseRegions();
            return result;
        }

        

        /// <summary>
        /// Reads one time log into its region. Any exception, including the NotImplementedException
        /// from the base SetDataLogValuesCore, is logged and swallowed, so ReadAsApplied still goes
        /// on to the next time log.
        /// </summary>
        protected bool ReadApplicationDetails(TorraNor.Utilities.UI.ImpnCallback cb, int fileIndex, mpnFieldOpRow fieldOp, mpnCardRegions regions, TimeLog timeLog, int taskTimeLogIndex, mpnCardProducts products)
        {
            bool result = cb.Continue;

            mpnFCDSites sites = null;
            try
            {
                mpnCardField field = mpnCardFile.CreateField(Grower, Farm, Field);
                mpnCardMachine m = ResourceFactory.GetMachine(ISOTask, products);
                // A machine with no component of usable width is still read; only a warning is
                // logged, and site widths then come from whatever WidthInMeters reports.
                if (!m.GetAllComponents().Any(c => c.Width != 0 && !double.IsNaN(c.Width)))
                {
                    logger.Warn("Unable to determine machine width.  Data will be incomplete.");
                }

                string key = timeLog.Filename;
                // Keying on the time log's file name gives each time log its own region.
                mpnCardRegion r = regions.GetRegion(key, 1, Task, field);

                mpnOpRegionRow oprow = r.OpRegionRow;
                sites = r.FCDSites;

                // Create op region, machine structure and products
                if (r.OpRegionRow.ProductUses.Count == 0)
                {
                    // Runs only while the region has no product uses, so a region that already has
                    // them is not populated twice.
                    PopulateOpRegion(r, products, m, timeLog);
                    r.UpdateAsAppliedFieldOpByProductPrecedence(products, fieldOp);
                }

                // prepare to read operating information and fill out field op records
                DateTime lastSiteTime = DateTime.MinValue;
                double WorkingWidthFactor = 100.0; // ISO standard is cm

                // Running total of engaged area, in square centimeters, over all rows of this time
                // log.
                double engagedAreaSum2 = 0;
                AppData data;
                // log each data row at site points on map
                // get the points in this segment
                var logCardData = timeLog.ReadLogData(TimeLogFormat);
                foreach (var isoSite in (List<LogDatum>)logCardData)
                {
                    mpnFCDSites.FCDSite site = sites.NewSite();
                    site.UTC = isoSite.UTC;

                    // update time range property of field op
                    if (oprow.StartTime > isoSite.TimeStamp)
                    {
                        oprow.StartTime = isoSite.TimeStamp;
                    }
                    if (oprow.EndTime < isoSite.TimeStamp)
                    {
                        oprow.EndTime = isoSite.TimeStamp;
                    }

                    // Duration
                    double duration = 1;
                    // The first row gets 1 second; each later row gets the gap to the row before,
                    // e.g. stamps 2.5 s apart give 2.5.
                    if (lastSiteTime != DateTime.MinValue) duration = (isoSite.TimeStamp - lastSiteTime).TotalSeconds;
                    lastSiteTime = isoSite.TimeStamp;

                    site.Duration = duration;
                    // Position
                    site.Longitude = isoSite.Longitude;
                    site.Latitude = isoSite.Latitude;
                    // int.MaxValue marks a missing elevation and is stored as 0.
                    site.Elevation = isoSite.ElevationInMeters == int.MaxValue ? 0 : isoSite.ElevationInMeters;

                    // heading, distance, and width calculation will not work if the time log file is not properly ordered.
                    site.Heading = r.GetHeadingFromPreviousSite(site.Latitude, site.Longitude);
                    site.Distance = r.GetDistanceFromPreviousSite(site.Latitude, site.Longitude);
                    // A 12 m machine gives 1200 here, the centimeter width the subclasses fall
                    // back on when no width value was logged.
                    site.Width = m.WidthInMeters * WorkingWidthFactor; // fit to machine one at a time.

                    // Must follow the width and distance assignments, since the subclasses
                    // multiply those two into the engaged area.
                    data = SetDataLogValues(r, site, isoSite);
                    engagedAreaSum2 += data.EngagedArea;

                    site.Mappable = r.DetermineMappableState(site);
                    // Uses the Engaged state that SetDataLogValues may have just changed.
                    SetPass(site, site.Engaged, r);

                    r.SetLastProperties(site);
                    sites.Add(site);
                }

                // set time range in text form
                oprow.Acres = mpnUOMConverter.ConvertUnits(engagedAreaSum2, mpnUnits.SquareCentimeter, mpnUnits.Acre);
                // Falls back to DateTimeOffset.MinValue while StartTime is still null.
                oprow.DateCreated = oprow.StartTime ?? DateTimeOffset.MinValue;
                // The name is the month, day and 24-hour time of the file's Date.
                oprow.Name = Date.ToString("MM/dd HH:mm");

                AddTaskPropertyUses(r, timeLog, taskTimeLogIndex);

                //update average values on sensors
                if (r.SensorValues != null)
                {
                    foreach (var index in r.SensorValues.Keys)
                    {
                        var stats = r.StatsCollection[index];
                        var svr = r.GetSensorValue(index);
                        // A NaN weighted average is stored as 0, and the source value is set to
                        // match.
                        svr.Value = double.IsNaN(stats.WeightedAverage) ? 0 : stats.WeightedAverage;
                        svr.SrcValue = svr.Value;
                    }
                }

                // for now, go through all separate products and if they are not marked as a mix, then determine product name and
                // rates from all engaged sites.

                var pus = r.OpRegionRow.ProductUses.Where(p => !p.MixKey.HasValue);
                foreach (var pu in pus)
                {
                    
                    // Only products without a MixKey reach here; each is given the machine's
                    // inline-sections flag and SquareMeter as the area unit.
                    r.SetProductUseValues(pu.ResourceObject as mpnCardProduct, m.AreAllSectionsInline, false, mpnUnits.SquareMeter);
                }

            }
            catch (Exception ex)
            {
                logger.Error("Error reading ISO As-Applied data: " + ex.Message, ex);
            }
            return result;
        }

        /// <summary>
        /// Matches on the sensor resource, the value's device element reference and its DDI; the
        /// subclasses use it to route each logged value to a sensor.
        /// </summary>
        protected bool IsSensorMatch(mpnSensorUseRow sensorUse, DataLogValue dlv)
        {
            return ResourceFactory.IsSensorMatch(sensorUse.ResourceObject as mpnCardSensor, dlv.DeviceElementIdRef, dlv.ProcessDataDDI);
        }

        /// <summary>
        /// Private entry point, so ReadApplicationDetails always goes through the virtual hook.
        /// </summary>
        private AppData SetDataLogValues(mpnCardRegion region, mpnFCDSites.FCDSite site, LogDatum isoSite)
        {
            return SetDataLogValuesCore(region, site, isoSite);
        }

        /// <summary>
        /// Used for task data whose manufacturer matched no subclass in AppliedCardReader; the
        /// throw is caught and logged by ReadApplicationDetails.
        /// </summary>
        protected virtual AppData SetDataLogValuesCore(mpnCardRegion region, mpnFCDSites.FCDSite site, LogDatum isoSite)
        {
            throw new NotImplementedException("This ISO As-Applied data format is not yet supported.  Please contact support.");
        }

        /// <summary>
        /// Fills a newly created region once: task properties, the operation row header, the
        /// machine hierarchy and an optional operator.
        /// </summary>
        private void PopulateOpRegion(mpnCardRegion region, mpnCardProducts products, mpnCardMachine machine, TimeLog timeLog)
        {
            // Load and LoadVar both record the time log's file name; only the third argument
            // differs.
            region.AddTaskPropertyUse("Load", timeLog.Filename, false);
            region.AddTaskPropertyUse("LoadVar", timeLog.Filename, true);
            region.AddTaskPropertyUse(GrowerPropertyName, Grower, false);
            region.AddTaskPropertyUse(FarmPropertyName, Farm, false);
            region.AddTaskPropertyUse(FieldPropertyName, Field, false);
            // An empty crop becomes Unknown Crop for both the Commodity and the crop property.
            region.AddTaskPropertyUse("Commodity", Crop.IsNotNullOrEmpty() ? Crop : "Unknown Crop", false);
            region.AddTaskPropertyUse(CropPropertyName, Crop.IsNotNullOrEmpty() ? Crop : "Unknown Crop", false);
            // A serial number is recorded only when the task data lists exactly one device.
            if (timeLog.Task.Parent.Devices.Count == 1)
            {
                region.AddTaskPropertyUse("SerialNumber", timeLog.Task.Parent.Devices[0].DeviceSerialNumber, false);
            }

            var oprow = region.OpRegionRow;

            oprow.Name = string.Empty;
            oprow.Acres = 0;
            // Copies the name that was just set to empty, so SrcName is empty too.
            oprow.SrcName = region.OpRegionRow.Name;
            
            oprow.MonitorBrand = ISOTask.Parent.TaskControllerManufacturer;
            oprow.MonitorModel = ISOTask.Parent.TaskControllerVersion;
            oprow.SrcCropName = string.Empty;
            // Local time of the read, not of the logged work.
            oprow.DatePosted = DateTime.Now;
            int season;
            // SrcCropYear is set only when Season parses as an integer; otherwise it is left as it
            // was.
            if (int.TryParse(base.Season, out season))
            {
                oprow.SrcCropYear = season;
            }

            region.PopulateMachineUseHierarchy(machine);

            // An operator use is added only when the task names a worker.
            if (ISOTask.Worker != null)
            {
                var operatorUse = oprow.OperatorUses.Add();
                operatorUse.Name = ISOTask.Worker.WorkerDesignator;
                operatorUse.SrcName = ISOTask.Worker.WorkerDesignator;
            }
            
        }
    }
}
