/*
 * Registers the harvest card manager for composition and supplies the reader that finds harvest
 * tasks in ISO TaskData folders. GetFileList parses each TaskData.xml below a root folder. It
 * wraps every valid harvest task in a card file subclass chosen from the task controller
 * manufacturer string. A separate method repairs a finished field operation by filling in missing
 * products, containers and sensor links.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using System;
using System.ComponentModel.Composition;
using TorraNor.LandeFen.CardManager.ISO.TaskData;
using TorraNor.FieldOps.Enumerations;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.Logging;
using System.IO;
using System.Linq;

namespace TorraNor.LandeFen.CardManagers.ISO
{
  /// <summary>
  /// The kind of work a reader handles; HarvestCardReader sets Harvest.
  /// </summary>
  public enum MajorTaskType
  {
    None,
    Application,
    Harvest
  }
  /// <summary>
  /// Exported as mpnCardManager so a MEF container can discover it; the cards it opens are read by
  /// a HarvestCardReader.
  /// </summary>
  [Export(typeof(mpnCardManager))]
  public class HarvestCardManager : BaseCardManager
  {
    public HarvestCardManager()
      : base(new Guid("AA4240DC-4B7D-411F-BFD3-510F4B437B8A"), "ISO TaskData Harvest")
    {
    }

    protected override FieldOpsCardReader CreateCardCore(string baseFolder, mpnCardOptions options)
    {
      return new HarvestCardReader(baseFolder, this, options);
    }

  }

  public class HarvestCardReader : FieldOpsCardReader
  {
    private static readonly Guid _key = new Guid("9A978857-C92A-457B-B475-836B008A34D3");
    private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);


    public HarvestCardReader(string baseFolder, BaseCardManager manager, mpnCardOptions options)
      : base(_key, baseFolder, manager, options)
    {
      TaskType = MajorTaskType.Harvest;
    }

    public override string TypeOfFieldOps
    {
      get { return ""; }
    }

    /// <summary>
    /// Returns whatever was found so far on any error. When rootFolder does not exist, it returns a
    /// list holding only the property definitions.
    /// </summary>
    protected override mpnCardFiles GetFileList(string rootFolder, bool breakOnAny)
    {
      var result = new mpnCardFiles();
      // Every result carries these column definitions, even when no files are found.
      result.PropertyDefinitions.AddPropertyDefinition("Grower", typeof(string), 25, 0);
      result.PropertyDefinitions.AddPropertyDefinition("Farm", typeof(string), 25, 0);
      result.PropertyDefinitions.AddPropertyDefinition("Field", typeof(string), 25, 0);
      result.PropertyDefinitions.AddPropertyDefinition("Season", typeof(string), 4, 0);
      result.PropertyDefinitions.AddPropertyDefinition("Crop", typeof(string), 25, 0);
      result.PropertyDefinitions.AddPropertyDefinition("Date", typeof(string), 25, 0);

      try
      {
        if (!Directory.Exists(rootFolder)) return result;
        var directories = Directory.GetDirectories(rootFolder, "TaskData", SearchOption.AllDirectories);
        // True when any folder named TaskData exists below the root; it only decides whether a
        // TaskData.xml that fails to parse gets logged.
        bool badFile = directories.Any();

        var files = EnumerateValidFiles(rootFolder, "TaskData.xml", SearchOption.AllDirectories);
        foreach (string path in files)
        {
          // This catch is per file, so one unreadable TaskData.xml is skipped without stopping the
          // scan.
          try
          {
            TaskData taskData = TaskData.FromXml(path);
            foreach (var task in taskData.Tasks)
            {

              if (GetIsValid(task) && GetIsHarvest(task, taskData.TaskDataPath))
              {
                var fileInfo = new FileInfo(path);
                LogCardFile file = null;
                // Binary time logs from this manufacturer get one card file per time log, keyed by
                // the log's file name, and continue skips the per-task path.
                if (taskData.TaskControllerManufacturer.Contains("AGCO") && LogCardFile.GetAgcoTimeLogFormat(taskData) == TimeLogFormat.Binary)
                {
                  foreach (TimeLog timelog in task.TimeLogs)
                  {
                    string originalLogFileName = timelog.Filename;
                    file = new AgcoCardFile(originalLogFileName, fileInfo, task, timelog);
                    // A log file name already in the result is not added a second time.
                    if (!result.Contains(originalLogFileName))
                    {
                      result.Add(file);
                    }
                    // With breakOnAny, the scan returns after the first time log, whether or not
                    // that log was added.
                    if (breakOnAny)
                    {
                      return result;
                    }
                  }
                  continue;
                }
                string key = GetStandardFileKey(fileInfo) + ":" + task.TaskId;
                // Manufacturer checks are substring matches taken in order, so the first match
                // decides. One exact manufacturer string with VersionMajor 3 gets its own
                // subclass, and any unmatched manufacturer uses the base HarvestCardFile.
                if (taskData.TaskControllerManufacturer.Contains("Trimble"))
                {
                  file = new TrimbleCardFile(key, fileInfo, task);
                }
                else if (taskData.TaskControllerManufacturer.Contains("AGCO"))
                {
                  if (taskData.TaskControllerManufacturer == "AGCO GmbH / Fendt" && taskData.VersionMajor == 3)
                    file = new FendtCardFile(key, fileInfo, task);
                  else
                    file = new AgcoCardFile(key, fileInfo, task, null);
                }
                else if (taskData.TaskControllerManufacturer.Contains("CCI"))
                {
                  file = new KroneCardFile(key, fileInfo, task);
                }
                else if (taskData.TaskControllerManufacturer.Contains("Claas"))
                {
                  file = new ClaasCardFile(key, fileInfo, task);
                }
                else
                {
                  file = new HarvestCardFile(key, fileInfo, task);
                }
                result.Add(file);
                // With breakOnAny, the scan returns as soon as one file is added.
                if (breakOnAny)
                {
                  return result;
                }
              }
            }
          }
          catch (Exception e)
          {
            if (badFile)
              logger.Error("Cannot read TaskData.xml file", e);
          }
        }

      }
      catch (Exception ex)
      {
        // Errors outside the per-file catch, such as a failure to list directories, are logged and
        // the partial result is returned.
        logger.Error(string.Format("Error in {0} Card Manager:  Get files core", Name), mpnLogMsgType.General, ex);
      }
      return result;
    }

    /// <summary>
    /// Normalises each op region of a finished field operation: it makes sure there is one product
    /// use and one container, links them, and attaches one flow sensor to the container.
    /// </summary>
    internal void FixClaasData(TorraNor.FieldOps.mpnFieldOpRow fieldOp)
    {
      foreach (var opRegion in fieldOp.OpRegions)
      {
        // Fix the product
        if (opRegion.ProductUses.Count == 0)
        {
          var productUse = opRegion.ProductUses.Add();
          productUse.SrcName = "Corn Silage";
          productUse.ProductForm = TorraNor.UOM.mpnProductForm.Harvested;
          productUse.ProductType = TorraNor.UOM.mpnProductType.C;
        }
        TorraNor.FieldOps.mpnProductUseRow product = opRegion.ProductUses[0];
        // Generic names are replaced by corn silage with Harvested form and type C. These are
        // "other", anything containing "unknown", or exactly "corn", all compared ignoring case.
        if (product.SrcName.Equals("other", StringComparison.OrdinalIgnoreCase) || product.SrcName.ToLower().Contains("unknown") || product.SrcName.ToLower().Equals("corn"))
        {
          product.SrcName = "Corn Silage";
          product.ProductForm = TorraNor.UOM.mpnProductForm.Harvested;
          product.ProductType = TorraNor.UOM.mpnProductType.C;
        }

        // Fix the container
        if (opRegion.ContainerUses.Count == 0)
        {
          var newContainer = opRegion.ContainerUses.Add();
          newContainer.Name = "Hoppers";
          newContainer.SrcName = "Hoppers";

        }
        TorraNor.FieldOps.mpnContainerUseRow container = opRegion.ContainerUses[0];

        // Connect the product to the container
        if (opRegion.ProductUses[0].GetContainerProductUses().Count() == 0)
        {
          // The product-container link is added only when the product has none, so repeated runs
          // add no duplicates.
          opRegion.ContainerProductUses.Add(System.Guid.NewGuid(), product.Key, container.Key);
        }

        // fix the sensors
        TorraNor.FieldOps.mpnSensorUseRow massFlowUse = null;
        // Sensors classed "Sensor" take their name as their classification. A Yield sensor is
        // picked when its FCD column averages above zero, even over an earlier pick. A GrainFlow
        // sensor is picked only while nothing has been picked yet, so GrainFlow followed by a
        // positive Yield ends with Yield.
        foreach (var sensor in opRegion.SensorUses)
        {
          if (sensor.Classification == "Sensor")
          {
            sensor.Classification = sensor.Name;
          }
          else if (sensor.Classification.Equals("Yield"))
          {
            var yieldStats = new mpnStats( opRegion.FCD.DoubleArray(sensor.SensorValues[mpnSensorType.Double].FCDIndex));
            if (yieldStats.Average > 0)
              massFlowUse = sensor;
          }
          else if (massFlowUse == null)
          {
            if (sensor.Classification.Equals("GrainFlow"))
              massFlowUse = sensor;
          }
        }

        // move the sensorUse to the container.
        foreach (var containerProduct in container.GetSensorUses( ))
        {
          // All sensor uses are detached from the container first, so only the chosen flow sensor
          // stays attached.
          containerProduct.ContainerUseKey = null;
        }
        massFlowUse.ContainerUseKey = container.Key;
      }
    }
  }
}
