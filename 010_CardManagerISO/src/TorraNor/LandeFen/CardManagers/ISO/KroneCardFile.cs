/*
 * Harvest card file for forage tasks whose time logs are read as binary. It reports flow in
 * kilograms per hour and turns on length-of-cut tracking. Its site parser differs from the base:
 * flow is kept as logged with no unit conversion, the engaged flag comes from a site value equal
 * to 1 instead of the time type, and length of cut is converted to millimetres.
 */
using TorraNor.LandeFen.CardManager.ISO;
using TorraNor.LandeFen.CardManager.ISO.TaskData;
using TorraNor.UOM;
using System.IO;

namespace TorraNor.LandeFen.CardManagers.ISO
{
  internal class KroneCardFile : HarvestCardFile
  {
    public KroneCardFile(string key, FileInfo info, Task task)
      : base(key, info, task)
    {
      MonitorBrand = "Krone";
    }

    protected override TimeLogFormat TimeLogFormatCore
    {
      get
      {
        return TimeLogFormat.Binary;
      }
    }

    protected override mpnUnits FlowUnitCore
    {
      get { return mpnUOMConverter.CreateCompositeUnit(mpnUnits.Kg, mpnUnits.Hr); }
    }

    protected override bool IsForageCore
    {
      get { return true; }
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

          case "0057":
            hd.Flow = dataValue.Value;
            break;

          case "008D":
            // A site without this value leaves InWork null, so the previous engaged state carries
            // on.
            hd.InWork = dataValue.ProcessDataValue == 1;
            break;

          case "00B1":
            hd.LengthOfCut = mpnUOMConverter.ConvertUnits(dataValue.Value, dataValue.SourceUnits, mpnUnits.Mm);
            break;
        }
      }
      return hd;
    }
  }

}
