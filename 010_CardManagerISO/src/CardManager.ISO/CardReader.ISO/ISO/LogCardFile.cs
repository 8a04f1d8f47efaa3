/*
 * Wraps one ISO task as a card file. The constructor copies grower, farm, field, crop and date
 * designators from the task's parent task data into the Properties bag, and the typed accessors
 * read them back with empty-string defaults. Date falls back to the file's last write time when no
 * Date property was set. Subclasses can change the time-log format and how task-level process data
 * is attached to regions. The protected helpers gather per-DDI statistics across sites and write
 * them out as a text report.
 */
#region Using Directives
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.ISO;
using TorraNor.LandeFen.CardManager.ISO.TaskData;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
#endregion Using Directives

namespace TorraNor.LandeFen.CardManagers.ISO
{
    public class LogCardFile : mpnCardFile
    {
        /// <summary>
        /// Property keys shared by SetFileProperties and the accessors; the Grower key also matches
        /// the literal key read by FieldOpsCardReader.GetSummary.
        /// </summary>
        internal const string GrowerPropertyName = "Grower";
        internal const string FarmPropertyName = "Farm";
        internal const string FieldPropertyName = "Field";
        internal const string SeasonPropertyName = "Season";
        internal const string DatePropertyName = "Date";
        internal const string CropPropertyName = "Crop";

        #region Constructors...
        /// <summary>
        /// fileInfo must be non-null and the task must have a Parent, since both are dereferenced
        /// here. SetFileProperties never sets the Season key, so Season comes from whatever the bag
        /// already holds under it, else "0".
        /// </summary>
        public LogCardFile(string key, FileInfo fileInfo, Task isoTask)
            : base(key)
        {
            FileInfo = fileInfo;
            FullPath = FileInfo.FullName;

            ISOTask = isoTask;

            // New files start selected, so Archive, Process and GetSummary count them until a
            // caller deselects them.
            Selected = true;
            Name = Path.GetFileNameWithoutExtension(FullPath);
            SetFileProperties();
            Season = Properties[SeasonPropertyName] != null ? Properties[SeasonPropertyName].ToString() : "0";
        }
        #endregion Constructors...

        #region Properties...
        #region Internal Properties...
        internal FileInfo FileInfo { get; set; }

        internal DateTime Date
        {
            get
            {
                // The stored value is a short date string, so the parsed Date has a midnight time;
                // parsing uses the current culture.
                return Properties[DatePropertyName] != null ? DateTime.Parse(Properties[DatePropertyName].ToString()) : FileInfo.LastWriteTime;
            }
        }

        internal string TaskDataPath
        {
            get
            {
                return Path.GetDirectoryName(FullPath);
            }
        }
        internal Task ISOTask { get; private set; }

        internal MajorTaskType MajorTaskType { get; private set; }

        internal string Grower
        {
            get
            {
                return Properties[GrowerPropertyName] == null ? string.Empty : Properties[GrowerPropertyName].ToString();
            }
        }

        internal string Farm
        {
            get
            {
                return Properties[FarmPropertyName] == null ? string.Empty : Properties[FarmPropertyName].ToString();
            }
        }

        internal string Field
        {
            get
            {
                return Properties[FieldPropertyName] == null ? string.Empty : Properties[FieldPropertyName].ToString();
            }
        }

        internal string Crop
        {
            get
            {
                return Properties[CropPropertyName] == null ? string.Empty : Properties[CropPropertyName].ToString();
            }
        }

        internal string MonitorBrand { get; set; }

        /// <summary>
        /// Only checks that FileInfo is non-null; the file need not exist on disk.
        /// </summary>
        internal bool IsValid
        {
            get
            {
                return FileInfo != null;
            }
        }
        #endregion Internal Properties...
        #endregion Properties...

        #region Private Methods...
        /// <summary>
        /// Each property is set only when the referenced ID resolves in the parent task data; an
        /// unresolved reference leaves the key unset, and the accessors then return empty strings.
        /// </summary>
        private void SetFileProperties()
        {
            Task = ISOTask.TaskDesignator;

            if (ISOTask.Parent.Customers.Contains(ISOTask.CustomerIdRef))
            {
                Properties.Set(LogCardFile.GrowerPropertyName, ISOTask.Parent.Customers[ISOTask.CustomerIdRef].CustomerDesignator);
            }

            // Farm comes from the task's own farm reference; if that does not resolve, it comes
            // from the farm of the task's partfield, found by matching FarmId.
            if (ISOTask.Parent.Farms.Contains(ISOTask.FarmIdRef))
            {
                Properties.Set(LogCardFile.FarmPropertyName, ISOTask.Parent.Farms[ISOTask.FarmIdRef].FarmDesignator);
            }
            else if (ISOTask.Parent.PartFields.Contains(ISOTask.PartfieldIdRef) && ISOTask.Parent.Farms.Contains(ISOTask.Parent.PartFields[ISOTask.PartfieldIdRef].FarmIdRef))
            {
                var farm = ISOTask.Parent.Farms.First(f => f.FarmId == ISOTask.Parent.PartFields[ISOTask.PartfieldIdRef].FarmIdRef);
                Properties.Set(LogCardFile.FarmPropertyName, farm.FarmDesignator);
            }


            if (ISOTask.Parent.PartFields.Contains(ISOTask.PartfieldIdRef))
            {
                Properties.Set(LogCardFile.FieldPropertyName, ISOTask.Parent.PartFields[ISOTask.PartfieldIdRef].PartfieldDesignator);
            }

            // Crop prefers the field's crop type; otherwise the crop type is looked up from the
            // field's crop variety ID.
            if (ISOTask.Field != null && ISOTask.Field.CropType != null)
            {
                Properties.Set(LogCardFile.CropPropertyName, ISOTask.Field.CropType.CropTypeDesignator);
            }
            else if (ISOTask.Field != null && ISOTask.Field.CropVariety != null)
            {
                var ct = ISOTask.Parent.CropTypes.GetCropTypeFromCropVarietyID(ISOTask.Field.CropVariety.CropVarietyId);
                Properties.Set(LogCardFile.CropPropertyName, ct);
            }

            if (ISOTask.Times.Count > 0)
            {
                // Only the first Times entry is used, stored as a short date string, so the time
                // of day is dropped.
                Properties.Set(LogCardFile.DatePropertyName, ISOTask.Times[0].Start.ToShortDateString());
            }
        }

        /// <summary>
        /// Picks the log layout from task data in order: major version 0 or controller version
        /// TC1.2.7 gives the Apparent format, then a case-insensitive manufacturer match gives its
        /// own format, and anything else gives Normal. Version 0 wins even when the manufacturer
        /// also matches.
        /// </summary>
        internal static TimeLogFormat GetAgcoTimeLogFormat(TaskData taskData)
        {
            if ((taskData.VersionMajor == 0) || (taskData.TaskControllerVersion == "TC1.2.7"))
            {
                return TimeLogFormat.Apparent_LogFiles_WITH_PTO_Channels;
            }
            else if (taskData.TaskControllerManufacturer.ToLower().Contains("fendt"))
            {
                return TimeLogFormat.FendtCeres_LogFiles_WITH_PTO_Channels;
            }
            else
            {
                return TimeLogFormat.Normal_LogFiles_WITH_PTO_Channels;
            }
        }

        protected TimeLogFormat TimeLogFormat
        {
            get
            {
                return TimeLogFormatCore;
            }
        }

        /// <summary>
        /// Instance default: only the major version is checked, with 0 giving the Apparent format
        /// and anything else Normal.
        /// </summary>
        protected virtual TimeLogFormat TimeLogFormatCore
        {
            get
            {
                if (ISOTask.Parent.VersionMajor == 0)
                {
                    return TimeLogFormat.Apparent_LogFiles_WITH_PTO_Channels;
                }
                else
                {
                    return TimeLogFormat.Normal_LogFiles_WITH_PTO_Channels;
                }

            }
        }
        #endregion Private Methods...

        #region Internal Methods...
        protected void AddTaskPropertyUses(mpnCardRegion region, TimeLog timeLog, int taskTimeLogIndex)
        {
            AddTaskPropertyUsesCore(region, timeLog, taskTimeLogIndex);
        }

        /// <summary>
        /// Times are indexed by the time log's position, so this runs only when the task has equal
        /// counts of time logs and times and the index is in range; otherwise nothing is added.
        /// Each datum with device process data adds its designator and value to the region.
        /// </summary>
        protected virtual void AddTaskPropertyUsesCore(mpnCardRegion region, TimeLog timeLog, int taskTimeLogIndex)
        {
            if (timeLog.Task.TimeLogs.Count == timeLog.Task.Times.Count && timeLog.Task.Times.Count > taskTimeLogIndex)
            {
                foreach (var datum in timeLog.Task.Times[taskTimeLogIndex].DataLogValues)
                {
                    if (datum.DeviceProcessData != null)
                    {
                        region.AddTaskPropertyUse(datum.DeviceProcessData.DeviceProcessDataDesignator, datum.Value.ToString(), false);
                    }
                }
            }
        }
        #endregion Internal Methods...

        #region Protected Methods...
        /// <summary>
        /// Accumulates per-DDI statistics across calls. The first datum for a code creates its
        /// stats entry and fixes its name and units; later data only add a value weighted by
        /// siteAreaInCM. Data without device process data are ignored. Callers keep the three
        /// dictionaries across sites and then pass them to WriteDDIDataToFile.
        /// </summary>
        protected void LogDDIDataForReview(LogDatum isoSite, Dictionary<string, Utilities.Data.mpnStats> ddiData, Dictionary<string, string> ddiNames, Dictionary<string, string> ddiUnits, double siteAreaInCM)
        {
            foreach (var host in isoSite.DataValues)
            {
                if (host.DeviceProcessData != null)
                {
                    if (!ddiData.ContainsKey(host.ProcessDataDDI))
                    {
                        ddiData.Add(host.ProcessDataDDI, new Utilities.Data.mpnStats());
                    }
                    if (!ddiNames.ContainsKey(host.ProcessDataDDI))
                    {
                        ddiNames.Add(host.ProcessDataDDI, host.DeviceProcessData.DeviceProcessDataDesignator);
                    }
                    if (!ddiUnits.ContainsKey(host.ProcessDataDDI))
                    {
                        ddiUnits.Add(host.ProcessDataDDI, host.SourceUnits.ToString());
                    }
                    ddiData[host.ProcessDataDDI].Increment(host.Value, siteAreaInCM);
                }
            }
        }

        /// <summary>
        /// Any new data added to the ddiData stats object MUST have its corresponding KeyValuePair added to the ddiNames and ddiUnits dictionaries, or an exception will be thrown
        /// </summary>
        protected void WriteDDIDataToFile(mpnCardRegion region, Dictionary<string, Utilities.Data.mpnStats> ddiData, Dictionary<string, string> ddiNames, Dictionary<string, string> ddiUnits, TimeLog timeLog)
        {
            // Writes the region's start and end times and record count, then one block per DDI
            // code with its name, units and statistics. Blocks are separated by blank lines, with
            // CRLF line ends.
            var sb = new StringBuilder();

            sb.Append(region.OpRegionRow.StartTime.ToString());
            sb.Append("\r\n");
            sb.Append(region.OpRegionRow.EndTime.ToString());
            sb.Append("\r\n");
            sb.Append("Records: ");
            sb.Append(region.FCDSites.RecordCount);
            sb.Append("\r\n");
            sb.Append("\r\n");
            foreach (var key in ddiData.Keys)
            {
                sb.Append(key);
                sb.Append(" ");
                sb.Append(ddiNames[key]);
                sb.Append(" ");
                sb.Append(ddiUnits[key]);
                sb.Append("\r\n");
                sb.Append("Average: ");
                sb.Append(ddiData[key].Average.ToString());
                sb.Append("\r\n");
                sb.Append("Weighted Average: ");
                sb.Append(ddiData[key].WeightedAverage.ToString());
                sb.Append("\r\n");
                sb.Append("Min Non Zero: ");
                sb.Append(ddiData[key].MinNonZero.ToString());
                sb.Append("\r\n");
                sb.Append("Max: ");
                sb.Append(ddiData[key].Max.ToString());
                sb.Append("\r\n");
                sb.Append("Count: ");
                sb.Append(ddiData[key].Count.ToString());
                sb.Append("\r\n");
                sb.Append("\r\n");
            }

            // The report goes to a fixed folder named TSC plus the time log filename. The combined
            // path is resolved, and writing is skipped unless it stays inside that folder. The
            // folder is created only when the write proceeds, and an existing file of the same
            // name is overwritten.
            var folder = Path.GetFullPath(@"C:\Test");
            var path = Path.GetFullPath(Path.Combine(folder, string.Format("TSC{0}.txt", timeLog.Filename)));
            if (!path.StartsWith(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return;

            Directory.CreateDirectory(folder);
            File.WriteAllText(path, sb.ToString());
        }
        #endregion Protected Methods...
    }
}
