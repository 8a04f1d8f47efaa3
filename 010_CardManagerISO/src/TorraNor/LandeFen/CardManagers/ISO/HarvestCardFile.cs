/*
 * Reads harvest data from an ISO TaskData task into field-operation regions, one time log at a
 * time. ReadAsHarvestCore binds a new region set to the field operation, passes each time log and
 * its position to ReadHarvestDetails, and then drops sparse regions. ReadHarvestDetails streams
 * the log's sites and turns each into an FCD site using GetHarvestDataCore. It keeps weighted
 * running stats on the region and at the end writes area, averages, totals and rate onto the
 * region's rows. Subclasses change the per-site parsing, flow unit, forage handling and time-log
 * loop through the Core members.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.ISO;
using TorraNor.LandeFen.CardManager.ISO.TaskData;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Enumerations;
using TorraNor.FieldOps.FCD;
using TorraNor.UOM;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.UI;
using System;
using System.IO;
using System.Linq;
using System.Reflection;


namespace TorraNor.LandeFen.CardManagers.ISO
{
  internal class HarvestCardFile : LogCardFile
  {
    /// <summary>
    /// FCD column for length of cut, set by PopulateOpRegion when a forage region has a LengthOfCut
    /// sensor use; while it is 0, length-of-cut readings are ignored. Being a field, it carries
    /// over to later time logs.
    /// </summary>
    private int _lengthOfCutIndex;

    public HarvestCardFile(string key, FileInfo fileInfo, Task isoTask)
      : base(key, fileInfo, isoTask)
    {
      // ReadHarvestDetails builds a flow-delay buffer only when this value, truncated to an int,
      // is above zero, so 0.9 acts like 0.
      YieldDelay = 12;
      YieldLead = 0;
    }

    #region Public Properties

    protected static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    protected double YieldDelay { get; set; }

    protected double YieldLead { get; set; }

    protected double YieldLag { get; set; }

    #endregion

    #region Internal Methods

    internal bool ReadAsHarvest(ImpnCallback cb, int fileIndex, mpnFieldOpRow fieldOp, mpnCardRegions regions)
    {
      return ReadAsHarvestCore(cb, fileIndex, fieldOp, regions);
    }

    #endregion

    #region Protected Internal Methods

    internal virtual bool ReadAsHarvestCore(ImpnCallback cb, int fileIndex, mpnFieldOpRow fieldOp, mpnCardRegions regions)
    {
      // The result is the callback's Continue value read on entry; errors inside a time log are
      // logged in ReadHarvestDetails and do not change it.
      bool success = cb.Continue;

      // The regions argument is replaced by a new set bound to fieldOp, and this new set is the
      // one that gets filled.
      regions = new mpnCardRegions(fieldOp);

      int taskTimeLogIndex = 0;
      foreach (TimeLog timeLog in ISOTask.TimeLogs)
      {
        ReadHarvestDetails(cb, fileIndex, fieldOp, regions, timeLog, taskTimeLogIndex);
        taskTimeLogIndex++;
      }

      // Runs after every time log is read, so sparseness is judged on complete regions.
      regions.DeleteSparseRegions();

      return success;
    }

    #endregion

    #region Protected Methods

    protected bool ReadHarvestDetails(ImpnCallback cb, int fileIndex, mpnFieldOpRow fieldOp, mpnCardRegions regions, TimeLog timeLog, int taskTimeLogIndex)
    {
      bool success = cb.Continue;
      mpnFCDSites fcd = null;
      try
      {
        mpnCardField farmField = CreateField(Grower, Farm, Field);

        string filePath = timeLog.Filename;
        // The region is looked up by the time log's file name, with the field built from Grower,
        // Farm and Field.
        mpnCardRegion region = regions.GetRegion(filePath, 1, Task, farmField);
        mpnOpRegionRow opRegion = region.OpRegionRow;
        fcd = region.FCDSites;

        mpnCardMachine harvester = ResourceFactory.GetHarvester(ISOTask, Crop, IsForage, FlowUnit);

        #region Ensure that Region Has One Container
        // Only a region with no product uses is set up, so a region that is met again keeps its
        // first set-up.
        if (region.OpRegionRow.ProductUses.Count == 0)
        {
          PopulateOpRegion(region, harvester, timeLog);
        }
        #endregion

        // These hold the last reported value of each reading, so a site without a reading reuses
        // the previous one; all restart at zero or false for each time log.
        double totalWidth = 0;
        double avgMoisture = 0;
        double avgFlow = 0;
        double? currentSpeed = null;
        double lengthOfCut = 0;
        mpnHarvestFlowDelay flowDelay = null;
        // The buffer is given the region's flow column and the adjustment column, which holds
        // moisture.
        if ((int)YieldDelay > 0)
          flowDelay = new mpnHarvestFlowDelay(YieldDelay, region.FlowIndex, region.AdjustmentIndex, false);

        bool inWork = false;
        // MinValue marks that there is no previous site, so the first site gets a duration of 1.
        // Later sites take the gap from the previous timestamp: 10:00:00 then 10:00:02 gives 2.
        DateTime? prevTime = DateTime.MinValue;
        foreach (LogDatum isoSite in (timeLog.ReadLogData(TimeLogFormat)))
        {
          mpnOpRegionRow opRegRow = opRegion;
          mpnFCDSites.FCDSite fcdSite = fcd.NewSite();

          fcdSite.UTC = isoSite.UTC;
          // Widens the region's time span to cover each site.
          if (opRegRow.StartTime > isoSite.TimeStamp)
            opRegRow.StartTime = (DateTimeOffset)isoSite.TimeStamp;
          if (opRegRow.EndTime < isoSite.TimeStamp)
            opRegRow.EndTime = (DateTimeOffset)isoSite.TimeStamp;
          double duration = 1;
          if (prevTime != DateTime.MinValue)
            duration = (isoSite.TimeStamp - prevTime.Value).TotalSeconds;
          prevTime = isoSite.TimeStamp;
          fcdSite.Duration = duration;
          fcdSite.Longitude = isoSite.Longitude;
          fcdSite.Latitude = isoSite.Latitude;
          // int.MaxValue means no elevation was logged, and it is stored as 0.
          fcdSite.Elevation = isoSite.ElevationInMeters != int.MaxValue ? isoSite.ElevationInMeters : 0;

          HarvestData data = GetHarvestData(timeLog, isoSite, fcdSite.Duration);
          // Heading and the fallback distance are measured from the previous site, so they must
          // run before SetLastProperties below records this one.
          fcdSite.Heading = region.GetHeadingFromPreviousSite(fcdSite.Latitude, fcdSite.Longitude);

          if (data.Speed != null)
            currentSpeed = data.Speed.Value;

          // Once any site reports a speed, that speed is kept for later sites and distance becomes
          // speed times duration (3 × 2 = 6). Before that, distance comes from the positions.
          if (currentSpeed != null)
            fcdSite.Distance = currentSpeed.Value * duration;
          else
            fcdSite.Distance = region.GetDistanceFromPreviousSite(fcdSite.Latitude, fcdSite.Longitude);

          if (data.Moisture != null)
            avgMoisture = data.Moisture.Value;

          if (data.LengthOfCut != null && _lengthOfCutIndex > 0)
            lengthOfCut = data.LengthOfCut.Value;

          if (data.Flow != null)
            avgFlow = data.Flow.Value;

          if (data.Width != null)
            totalWidth = data.Width.Value;

          if (data.InWork != null)
            inWork = data.InWork.Value;

          fcdSite.Width = totalWidth;

          // Site weight is width times distance. It weights the moisture, flow and length-of-cut
          // stats, and the total of the weights later becomes the area.
          double siteWeight = fcdSite.Width * fcdSite.Distance;

          fcdSite[region.AdjustmentIndex] = avgMoisture;
          region.MoistureStats.Increment(avgMoisture, siteWeight);

          fcdSite[region.FlowIndex] = avgFlow;
          region.FlowStats.Increment(avgFlow, siteWeight);

          if (IsForage)
          {
            fcdSite[_lengthOfCutIndex] = lengthOfCut;
            region.StatsCollection[_lengthOfCutIndex].Increment(lengthOfCut, siteWeight);
          }
          // The ratio of distance to duration flags implausible speeds: above 5000 gives BadSpeed
          // and above 2000 gives BadXvwSpeed. DetermineMappableState then receives the site with
          // that flag set, and its result becomes the stored state.
          double mph = fcdSite.Distance / fcdSite.Duration;
          if (mph > 5000)
          {
            fcdSite.Mappable = mpnMappableStates.BadSpeed;
          }
          else if (mph > 2000)
          {
            fcdSite.Mappable = mpnMappableStates.BadXvwSpeed;
          }

          fcdSite.Engaged = inWork;
          fcdSite.Mappable = region.DetermineMappableState(fcdSite);
          SetPass(fcdSite, inWork, region);

          region.SetLastProperties(fcdSite);

          // Each finished site goes into the delay buffer in log order.
          if (flowDelay != null)
            flowDelay.Add(fcdSite);
        }
        // Area is the total site weight converted from mpnUnits.S to acres.
        opRegion.Acres = mpnUOMConverter.ConvertUnits(region.FlowStats.Weight, mpnUnits.S, mpnUnits.DUSAcres);
        opRegion.DateCreated = opRegion.StartTime ?? DateTimeOffset.MinValue;
        AddTaskPropertyUses(region, timeLog, taskTimeLogIndex);
        // The last width seen, held in centimetres, is divided by 100 (900 gives 9); a log with no
        // width leaves 0.
        opRegion.ComponentUses[0].Width = totalWidth / 100;
        mpnSensorValueRow moistureRow = region.GetSensorValue(region.AdjustmentIndex);
        // Moisture and yield on the region are the weighted averages of the site values.
        moistureRow.Value = region.MoistureStats.WeightedAverage;
        moistureRow.SrcValue = region.MoistureStats.WeightedAverage;

        mpnSensorValueRow yieldRow = region.GetSensorValue(region.FlowIndex);
        yieldRow.Value = region.FlowStats.WeightedAverage;
        yieldRow.SrcValue = region.FlowStats.WeightedAverage;

        mpnProductUseRow productUse = opRegion.ProductUses[0];
        productUse.SrcQuantity = region.FlowStats.Sum;
        productUse.Acres = mpnUOMConverter.ConvertUnits(region.FlowStats.Weight, mpnUnits.S, mpnUnits.DUSAcres);
        productUse.SrcArea = region.FlowStats.Weight;
        productUse.SrcAreaUnit = mpnUnits.S.ToString();
        // Rate is quantity per acre, so 5000 over 2.5 acres gives 2000; with no area the rate is
        // left unchanged.
        if (productUse.Acres > 0)
        {
          double ge = productUse.SrcQuantity / productUse.Acres;
          productUse.SrcRate = ge;
        }
      }
      catch (Exception e)
      {
        // A failure stops only this time log, and the caller moves on to the next one.
        logger.Error("Error reading ISO Harvest data: " + e.Message, e);
      }

      return success;
    }

    private HarvestData GetHarvestData(TimeLog timeLog, LogDatum isoSite, double duration)
    {
      return GetHarvestDataCore(timeLog, isoSite, duration);
    }

    /// <summary>
    /// In the base parsing, the engaged flag comes from the time log's time type rather than from
    /// site data, and only three DDIs are read; all other values are ignored.
    /// </summary>
    protected virtual HarvestData GetHarvestDataCore(TimeLog timeLog, LogDatum isoSite, double duration)
    {
      var hd = new HarvestData();
      hd.InWork = timeLog.Time.Type == TimeType.A3;
      foreach (DataLogValue dataValue in isoSite.DataValues)
      {
        string ddi = dataValue.ProcessDataDDI;
        switch (ddi)
        {
          case "0043":
            // Width is normalised to centimetres, which the division by 100 in ReadHarvestDetails
            // relies on.
            hd.Width = mpnUOMConverter.ConvertUnits(dataValue.Value, dataValue.SourceUnits, mpnUnits.Cm);
            break;

          case "0063":
            hd.Moisture = dataValue.Value;
            break;

          case "0057":
            {
              // Flow is converted to pounds per second when the source unit allows it; otherwise
              // the raw value is kept.
              mpnUnits flowunit = mpnUOM.GetUOM(mpnUnits.Lb, mpnUnits.Sec)
                .Unit;
              if (mpnUOMConverter.IsConvertible(mpnUOM.GetUnit(dataValue.SourceUnits), flowunit))
                hd.Flow = mpnUOMConverter.ConvertUnits(dataValue.Value, dataValue.SourceUnits, flowunit);
              else
                hd.Flow = dataValue.Value;
            }
            break;
        }
      }
      return hd;
    }

    /// <summary>
    /// Passed to ResourceFactory.GetHarvester when the harvester for a region is built.
    /// </summary>
    protected mpnUnits FlowUnit { get { return FlowUnitCore; } }
    protected virtual mpnUnits FlowUnitCore
    {
      get { return mpnUOMConverter.CreateCompositeUnit(mpnUnits.Lb, mpnUnits.Sec); }
    }

    /// <summary>
    /// When true, ReadHarvestDetails writes length of cut into the FCD, and PopulateOpRegion looks
    /// up its column.
    /// </summary>
    internal bool IsForage { get { return IsForageCore; } }
    protected virtual bool IsForageCore { get { return false; } }

    protected void PopulateOpRegion(mpnCardRegion region, mpnCardMachine machine, TimeLog timeLog)
    {
      region.AddTaskPropertyUse("Load", timeLog.Filename, false);
      region.AddTaskPropertyUse("LoadVar", timeLog.Filename, true);
      region.AddTaskPropertyUse(mpnCardFile.GrowerPropertyName, Grower, false);
      region.AddTaskPropertyUse(mpnCardFile.FarmPropertyName, Farm, false);
      region.AddTaskPropertyUse(mpnCardFile.FieldPropertyName, Field, false);
      // A null or empty crop falls back to "Unknown Crop" for both properties, while SrcCropName
      // keeps the raw value.
      region.AddTaskPropertyUse("Commodity", Crop.IsNotNullOrEmpty() ? Crop : "Unknown Crop", false);
      region.AddTaskPropertyUse(mpnCardFile.CropPropertyName, Crop.IsNotNullOrEmpty() ? Crop : "Unknown Crop", false);
      // A serial number is recorded only when the task's parent lists exactly one device.
      if (timeLog.Task.Parent.Devices.Count == 1)
        region.AddTaskPropertyUse("SerialNumber", timeLog.Task.Parent.Devices[0].DeviceSerialNumber, false);

      mpnOpRegionRow opReg = region.OpRegionRow;
      opReg.Name = string.Empty;
      opReg.Acres = 0;
      opReg.SrcName = region.OpRegionRow.Name;
      opReg.MonitorBrand = ISOTask.Parent.TaskControllerManufacturer;
      opReg.MonitorModel = ISOTask.Parent.TaskControllerVersion;
      opReg.SrcCropName = Crop;
      opReg.DatePosted = DateTime.Now;
      int season;
      // A Season that does not parse as an integer leaves SrcCropYear unset.
      if (int.TryParse(Season, out season))
        opReg.SrcCropYear = season;

      region.PopulateMachineUseHierarchy(machine);
      if (IsForage)
      {
        // Without a LengthOfCut sensor use, the index keeps its previous value.
        mpnSensorUseRow sensorUse = opReg.SensorUses.FirstOrDefault(s => s.Name == "LengthOfCut");
        if (sensorUse != null)
        {
          _lengthOfCutIndex = sensorUse.SensorValues[mpnSensorType.Default].FCDIndex;
        }
      }
    }
    #endregion
  }
}
