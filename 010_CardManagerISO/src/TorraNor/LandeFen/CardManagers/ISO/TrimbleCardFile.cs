/*
 * Harvest card file whose read loop and site parser handle its own time-log values. Before each
 * time log is read, that log's time-level E110 value, if present, replaces YieldDelay, so a later
 * log without one keeps the earlier delay. Flow arrives as an amount per site and is divided by
 * the site's duration to give a rate.
 */
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.ISO;
using TorraNor.LandeFen.CardManager.ISO.TaskData;
using TorraNor.FieldOps;
using TorraNor.UOM;
using TorraNor.Utilities.UI;
using System.IO;
using System.Linq;

namespace TorraNor.LandeFen.CardManagers.ISO
{
  internal class TrimbleCardFile : HarvestCardFile
  {
    public TrimbleCardFile(string key, FileInfo info, Task task)
        : base(key, info, task)
    {
      MonitorBrand = "Trimble";
    }

    internal override bool ReadAsHarvestCore(ImpnCallback cb, int fileIndex, mpnFieldOpRow fieldOp, mpnCardRegions regions)
    {
      bool success = cb.Continue;

      regions = new mpnCardRegions(fieldOp);

      int taskTimeLogIndex = 0;
      foreach (TimeLog timeLog in ISOTask.TimeLogs)
      {
        DataLogValue value = timeLog.Time.DataLogValues.FirstOrDefault(item => item.ProcessDataDDI == "E110");
        // A log without E110 leaves YieldDelay as the default or the last log's value.
        if (value != null)
          YieldDelay = value.Value;

        ReadHarvestDetails(cb, fileIndex, fieldOp, regions, timeLog, taskTimeLogIndex);
        taskTimeLogIndex++;
      }

      regions.DeleteSparseRegions();

      return success;
    }

    protected override HarvestData GetHarvestDataCore(TimeLog timeLog, LogDatum isoSite, double duration)
    {
      var hd = new HarvestData();
      foreach (DataLogValue dataValue in isoSite.DataValues)
      {
        string ddi = dataValue.ProcessDataDDI;
        switch (ddi)
        {
          case "0043":
            hd.Width = mpnUOMConverter.ConvertUnits(dataValue.Value, dataValue.SourceUnits, mpnUnits.Cm);
            break;

          case "0063":
            hd.Moisture = dataValue.Value;
            break;

          case "E10C":
            // Turns the per-site amount into a rate: 10 over a 2-second gap gives 5. The first
            // site of a log has duration 1.
            hd.Flow = dataValue.Value / duration;
            break;

          case "E207":
            // The site counts as engaged only when the logged value is exactly 1.
            hd.InWork = dataValue.ProcessDataValue == 1;
            break;
        }
      }
      return hd;
    }
  }
}
