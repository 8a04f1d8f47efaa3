/*
 * Reads ISO task data under a card's base folder as log card files, and turns the selected ones
 * into an HTML summary, archive copies or exported field operations. The constructor sets HasData
 * only when a TaskData.xml exists somewhere below the folder and GetFileList returns at least one
 * file. FilesCore then builds the file list on first read and caches it. Process creates an
 * mpnFieldOps, and ProcessOneFileType groups each file's regions into field operations, one per
 * task name for applications and one per task kind for harvests. Process then stamps card and
 * monitor details on every region and exports them. GetIsValid and GetIsHarvest classify parsed
 * tasks by their logs and DDI codes.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.ISO;
using TorraNor.LandeFen.CardManager.ISO.TaskData;
using TorraNor.LandeFen.Data;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Editors;
using TorraNor.FieldOps.Enumerations;
using TorraNor.GIS;
using TorraNor.UOM;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.IO;
using TorraNor.Utilities.UI;
using TorraNor.Utilities.Xml;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;

namespace TorraNor.LandeFen.CardManagers.ISO
{
    public abstract partial class FieldOpsCardReader : mpnFieldOpsCardReader
    {
        /// <summary>
        /// One logger for all instances, named after the declaring type; Archive, Process and
        /// ProcessOneFileType write their errors to it.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Cache filled by FilesCore on first read; it stays null while HasData is false.
        /// </summary>
        private mpnCardFiles _files;
        public FieldOpsCardReader(Guid key, string baseFolder, BaseCardManager manager, mpnCardOptions options) :
            base(key, baseFolder, manager, options)
        {
            // The recursive TaskData.xml search gates the full file list, so GetFileList runs only
            // when one exists, and HasData otherwise keeps its default.
            if (EnumerateValidFiles(baseFolder, "TaskData.xml", SearchOption.AllDirectories).Any())
            {
                HasData = GetFileList(baseFolder, true).Any();
            }
        }

        internal MajorTaskType TaskType { get; set; }

        protected override mpnCardFiles FilesCore
        {
            get
            {
                // The list is built once, with false as the second argument, and then reused; when
                // HasData is false nothing is built and null is returned rather than an empty
                // list.
                if (_files == null)
                {
                    if (HasData)
                        _files = GetFileList(BaseFolder, false);
                }

                return _files;
            }
        }

        /// <summary>
        /// Builds an HTML fragment in one pass over Files: date range, distinct crop years,
        /// selection count, distinct growers and the date of every selected file. The catch is
        /// empty, so any exception ends the body early and the partial HTML built so far is
        /// returned.
        /// </summary>
        public override string GetSummary()
        {
            var sb = new StringBuilder();
            sb.Append(string.Format("<p><font size='3' face='verdana' color='orange'><b>{0} Card Manager Summary</b></font></p>", Name));
            sb.Append("<font size='2' face='verdana'>");
            try
            {
                // The range starts inverted, with earliest at now and latest at a fixed early
                // date, so the first file narrows both bounds; with no files the printed range is
                // those two start values.
                var earliestDate = DateTime.Now;
                var latestDate = DateTime.Parse("1/1/1970");
                var cropYears = new List<int>();
                var selected = 0;
                var selectedDates = new List<DateTime>();
                var customers = new List<string>();

                foreach (LogCardFile file in Files)
                {
                    var info = new FileInfo(file.FullPath);
                    if (file.Date < earliestDate)
                    {
                        earliestDate = file.Date;
                    }
                    if (file.Date > latestDate)
                    {
                        latestDate = file.Date;
                    }
                    if (file.Selected)
                    {
                        selected += 1;
                        selectedDates.Add(file.Date);
                    }
                    // Files without a Grower property count as the empty-string grower, so one
                    // named grower plus one unnamed file gives two entries and the grower list is
                    // shown.
                    var customer = file.Properties["Grower"] != null ? file.Properties["Grower"].ToString() : string.Empty;
                    if (!customers.Contains(customer))
                        customers.Add(customer);

                    if (file.Season != null)
                    {
                        var cropYear = 0;
                        // Non-numeric seasons and the "0" default parse to 0 and are skipped:
                        // seasons "2013", "2014" and "0" yield two years and the multi-year list.
                        Int32.TryParse(file.Season, out cropYear);
                        if (cropYear > 0 && !cropYears.Contains(cropYear))
                            cropYears.Add(cropYear);
                    }
                }
                sb.Append(string.Format("<p>{0} files logged between {1:MMM d, yyyy} and {2:MMM d, yyyy}</p>", _files.Count, earliestDate, latestDate));
                // The year and grower lists appear only when more than one distinct value was
                // found.
                if (cropYears.Count > 1)
                {
                    sb.Append("<p>Multiple years of data were found on the card:");
                    sb.Append("<ul>");
                    foreach (var year in cropYears)
                    {
                        sb.Append(string.Format("<li>{0}</li>", year));
                    }
                    sb.Append("</ul></p>");
                }
                sb.Append(string.Format("<p>{0} of {1} files selected", selected, _files.Count));
                if (customers.Count > 1)
                {
                    sb.Append(string.Format("<p>This card contains the data for the growers listed below:"));
                    sb.Append("<ul>");
                    foreach (var grower in customers)
                    {
                        sb.Append(string.Format("<li>{0}</li>", grower));
                    }
                    sb.Append("</ul></p>");
                }

                sb.Append("<p>Individual file dates are listed below:");
                sb.Append("<ul>");
                foreach (var dt in selectedDates)
                {
                    sb.Append(string.Format("<li>{0:MMM d, yyyy  h:mm tt}</li>", dt));
                }
                sb.Append("</ul>");
                sb.Append("</font><p><i><font size='1' face='verdana' color='green'>Powered by TorraNor AgStudio<sup>TM</sup> &copy 2014</font></i></p>");
            }
            catch { }
            return sb.ToString();
        }

        /// <summary>
        /// Copies each selected file's folder into an archive set keyed by task name and season.
        /// taskName is always "Unknown", so one set is created per distinct season and reused for
        /// later files of that season. With onlyNewData, a file whose key the archive already holds
        /// for this card manager is skipped. The result holds every set created.
        /// </summary>
        public override mpnArchiveResult Archive(ImpnCallback callback, ArchiveDataSet archive, bool onlyNewData, string comment, int? cropYear)
        {
            var cb = new mpnCallbackForwarder(callback);
            var archiveResult = new mpnArchiveResult(archive);
            ArchiveDataSet.ArchiveSetRow archiveSet = null;

            cb.ShowProgress(0, Files.Count, "Copying files");
            foreach (var file in Files)
            {
                if (file.Selected)
                {
                    var season = file.Season;
                    var taskName = "Unknown";

                    // A false return from Increment stops archiving the remaining files; files
                    // already added stay in the result.
                    if (!cb.Increment())
                        break;

                    try
                    {
                        var fileName = Path.GetFileName(file.FullPath);
                        if (!onlyNewData || !archive.HasFile(CardManager.Key, file.Key))
                        {
                            archiveSet = archiveResult.ArchiveSets.FindLastByTaskNameAndSeason(taskName, season);
                            if (archiveSet == null)
                            {
                                archiveSet = (ArchiveDataSet.ArchiveSetRow)archive.CreateArchiveSet(CardManager.Key, null, CardManager.Name, CardManager.Version, "FieldOps");
                                archiveSet.Comment = comment;
                                archiveSet.Season = season;
                                archiveSet.TaskName = taskName;
                                // The keys of all selected files and the crop year are written
                                // once, when the set is created.
                                archiveSet.WriteContent(Key, GetSelectedFileKeys(), cropYear);
                                archiveResult.ArchiveSets.Add(archiveSet);
                            }

                            // The file's folder relative to BaseFolder is recreated under the
                            // set's raw folder, keeping the card's layout: BaseFolder C:\Card and
                            // file C:\Card\TASKDATA\TaskData.xml give dir TASKDATA.
                            var dir = Path.GetDirectoryName(Path.GetRelativePath(BaseFolder, file.FullPath));
                            var dest = Path.Combine(archiveSet.RawFolder, dir);
                            if (!Directory.Exists(dest))
                                Directory.CreateDirectory(dest);

                            // The source folder is copied only while the destination has no
                            // subdirectories, so once a copy has produced subfolders, later files
                            // in that folder do not copy it again.
                            if ((Directory.GetDirectories(dest)).Count() == 0)
                                mpnFileUtilities.CopyFolder(Path.GetDirectoryName(file.FullPath), dest, true, true, false);

                            // Size is recorded in whole kilobytes, truncated: a 2,500-byte file
                            // records 2.
                            var fileSize = (int)(new FileInfo(file.FullPath).Length / 1024);
                            archiveSet.AddFile(file.Key, fileSize);
                        }
                    }
                    catch (Exception e)
                    {
                        logger.Error("ISO Card Reader Archive: " + e.Message);
                        // A warning can be attached only once some set exists; a failure before
                        // the first set is created is logged but leaves no message in the result.
                        if (archiveSet != null)
                            archiveResult.AddArchiveSetMessage(archive, archiveSet.ArchiveSetKey, "", ArchiveDataSet.MessageType.Warning, $"{file.Name} could not be archived: {e.Message}", "");
                    }
                }
            }

            cb.EndProgress();

            return archiveResult;
        }

        /// <summary>
        /// Returns the number of exported op regions, or 0 when none were built; in that case
        /// nothing is written and the destination folder is not created. Exceptions are logged and
        /// rethrown.
        /// </summary>
        public override int Process(ImpnCallback callback, string destinationFolder)
        {
            var count = 0;
            try
            {
                var fieldOps = new mpnFieldOps();
                ProcessOneFileType(callback, fieldOps);

                if (fieldOps.OpRegion.Count > 0)
                {
                    var brand = "Unknown";
                    var model = "ISO Compatible";

                    // The brand comes from the first file only and is applied to every region; it
                    // stays "Unknown" if that file is not a LogCardFile.
                    var first = Files[0] as LogCardFile;
                    if (first != null)
                        brand = first.MonitorBrand;

                    foreach (var region in fieldOps.OpRegion)
                    {
                        region.CardManagerRef = CardManager.Key;
                        region.MonitorBrand = brand;
                        region.MonitorModel = model;
                    }

                    Directory.CreateDirectory(destinationFolder);
                    fieldOps.Export(destinationFolder);

                    count += fieldOps.OpRegion.Count;
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to ProcessArchive: " + e.Message, e);
                throw;
            }
            return count;
        }

        /// <summary>
        /// Reads each file that GetShouldProcessFile accepts into a field op chosen by TaskType. A
        /// null callback is replaced by a forwarder so Increment and EndProgress can be called
        /// unconditionally. A failure in one file is logged and the loop continues. After the loop,
        /// region post-processing and harvest cleanup run over all field ops.
        /// </summary>
        private void ProcessOneFileType(ImpnCallback cb, mpnFieldOps fieldOps)
        {
            if (cb == null)
                cb = new mpnCallbackForwarder(null);

            // count stays 0 and is passed unchanged to every read call.
            var count = 0;

            // Declared outside the loop and replaced only when a new field op is created, so a
            // file matching an existing op is read with the regions object created most recently.
            mpnCardRegions cardRegions = null;
            foreach (LogCardFile file in Files)
            {
                if (!cb.Increment())
                {
                    break;
                }
                if (GetShouldProcessFile(file))
                {
                    try
                    {
                        var taskName = string.Empty;
                        mpnFieldOpRow fieldOp = null;
                        mpnFieldOpTask fieldOpTask = null;
                        switch (TaskType)
                        {
                            case MajorTaskType.Application:
                                taskName = file.Task;
                                fieldOpTask = new mpnFieldOpTask(mpnFCD.Product, mpnTaskState.Applied, mpnTaskCategory.Fertilizer, mpnTask.Unknown);
                                // Application files are grouped by task name, so files with the
                                // same Task designator share one field op row.
                                fieldOp = fieldOps.Find(item => { return item.Name == taskName; });
                                if (fieldOp == null)
                                {
                                    fieldOp = new mpnFieldOpRow(Guid.NewGuid(), taskName, fieldOpTask);
                                    fieldOp.Name = taskName;
                                    fieldOp.SrcName = taskName;
                                    fieldOps.Add(fieldOp);
                                    cardRegions = new mpnCardRegions(fieldOp);
                                }

                                (file as AppliedCardFile).ReadAsApplied(cb, count, fieldOp, cardRegions);
                                // The task type is recomputed from the field op's data after every
                                // file read into it.
                                fieldOp.TaskType = mpnFieldOpTaskTypesFactory.FindFromFieldOpData(fieldOp);
                                break;
                            case MajorTaskType.Harvest:
                                taskName = "Harvest";
                                fieldOpTask = new mpnFieldOpTask(mpnFCD.Product, mpnTaskState.Applied, mpnTaskCategory.Grain, mpnTask.Harvesting);
                                if ((file as HarvestCardFile).IsForage)
                                {
                                    fieldOpTask = new mpnFieldOpTask(mpnFCD.Product, mpnTaskState.Applied, mpnTaskCategory.Grain, mpnTask.Silage);
                                }
                                // Harvest files are matched by task value equality, so grain and
                                // forage files land in two separate field ops, both named Harvest.
                                fieldOp = fieldOps.Find(item => { return item.FieldOpTask.Equals(fieldOpTask); });
                                if (fieldOp == null)
                                {
                                    fieldOp = new mpnFieldOpRow(Guid.NewGuid(), taskName, fieldOpTask);
                                    fieldOp.Name = taskName;
                                    fieldOp.SrcName = taskName;
                                    fieldOps.Add(fieldOp);
                                    cardRegions = new mpnCardRegions(fieldOp);
                                }

                                if (file is HarvestCardFile)
                                    (file as HarvestCardFile).ReadAsHarvest(cb, count, fieldOp, cardRegions);

                                var doc = new XmlDocument();
                                // The manufacturer attribute is read from the first file's
                                // document on every harvest file, not from the current file. When
                                // the attribute is missing, the default does not equal the
                                // compared name, so the manufacturer-specific adjustment is
                                // skipped.
                                doc.Load(Files[0].FullPath);
                                if (mpnXmlDocUtils.GetAttributeValue(doc.DocumentElement, @"TaskControllerManufacturer", @"Agco").Equals(@"Claas", StringComparison.OrdinalIgnoreCase))
                                    (this as HarvestCardReader).FixClaasData(fieldOp);

                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        logger.Error(e.Message);
                    }
                }
            }
            PostProcessOpRegions(fieldOps);
            mpnHarvestFieldOpCleaner.FixHarvestFieldOps(fieldOps);

            cb.EndProgress();
        }

        public virtual bool GetIsValid(Task task)
        {
            // returns TRUE if at least one of these criteria is met
            return (task.TimeLogs.Count > 0)
                || (task.Times.Count > 0);
        }

        /// <summary>
        /// Checks the designator first, using a case-insensitive "harvest" substring. It then looks
        /// for DDI code "0063": in the device process data of allocated devices when any are
        /// allocated, otherwise in the data log values of the first time log. Allocated devices are
        /// looked up by ID in the parent's device collection.
        /// </summary>
        public bool GetIsHarvest(Task task, string taskDataDirectory)
        {
            if (task.TaskDesignator.ToLower().Contains("harvest"))
            {
                return true;
            }
            if (task.DeviceAllocations.Count > 0)
            {
                foreach (var device in task.DeviceAllocations)
                {
                    foreach (var element in task.Parent.Devices[device.DeviceIDRef].DeviceElements)
                    {
                        foreach (var dor in element.DeviceObjectReferences)
                        {
                            if (dor.DeviceProcessData != null && dor.DeviceProcessData.DeviceProcessDataDDI == "0063")
                            {
                                return true;
                            }
                        }
                    }
                }
                return false;
            }
            else
            {
                // Without device allocations, only the first time log's values are checked.
                if (task.TimeLogs.Count > 0)
                {
                    foreach (var dlv in task.TimeLogs[0].Time.DataLogValues)
                    {
                        if (dlv.ProcessDataDDI == "0063")
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }
    }
}
